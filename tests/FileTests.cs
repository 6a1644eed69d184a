/*
 * Covers the file helpers: copying every bundle named in a manifest that is either DES-encrypted
 * or XOR-masked, copying single files from file URLs, copying and removing directory trees, MD5
 * digests, and MiMemStream's typed write, save, load and read round trip. All paths live in fresh
 * temp folders, so reruns start clean.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JalbeRix;
using Xunit;

public class FileTests
{
    /// <summary>
    /// The manifest lists two bundles, ui and hero, neither with dependencies.
    /// </summary>
    private const string Manifest = "ManifestFileVersion: 0\nAssetBundleManifest:\n  AssetBundleInfos:\n    Info_0:\n      Name: ui\n      Dependencies: {}\n    Info_1:\n      Name: hero\n      Dependencies: {}\n";

    private static string TempDir()
    {
        return Directory.CreateTempSubdirectory("jalberix").FullName;
    }

    /// <summary>
    /// Uses the same 8-byte UTF-8 string as both key and IV with DES.Create's default CBC mode and
    /// PKCS7 padding.
    /// </summary>
    private static byte[] DesEncrypt(byte[] plain)
    {
        DES des = DES.Create();
        byte[] key = Encoding.UTF8.GetBytes("CHANGEME");
        return des.CreateEncryptor(key, key).TransformFinalBlock(plain, 0, plain.Length);
    }

    [Fact]
    public void CopyAbDisCopiesEveryBundleForDesAndXorManifests()
    {
        // Runs the whole scenario twice: once with a DES-encrypted manifest, and once with every
        // manifest byte XORed with 64.
        foreach (bool isDes in new[] { true, false })
        {
            string src = TempDir(), tgt = TempDir() + "/ab";
            byte[] manifest = Encoding.UTF8.GetBytes(Manifest);
            File.WriteAllBytes(src + "/StreamingAssets", isDes ? DesEncrypt(manifest) : manifest.Select(b => (byte)(b ^ 64)).ToArray());
            // Each file gets distinct text, so the byte comparison below catches a file copied
            // under the wrong name.
            foreach (string name in new[] { "StreamingAssets.manifest", "ui", "ui.manifest", "hero", "hero.manifest" })
            {
                File.WriteAllText(src + "/" + name, "bundle " + name);
            }
            // The Lua callback logs its argument and whether it was called with the handler table
            // as self. The test expects two calls, each reporting 2.
            using (var game = new TestGame("handler = { CopyCallback = function(self, n) add('copied', n, self == handler) end }"))
            {
                GameLuaWrappers.CopyAbDis(src, "StreamingAssets", tgt, isDes, game.Lua.GetTable("handler"));
                Assert.Equal(new[] { "copied,2,true", "copied,2,true" }, game.Log());
            }
            // Every source file, including the encrypted manifest itself, must arrive byte for
            // byte under its own name.
            foreach (string file in Directory.GetFiles(src))
            {
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(tgt + "/" + Path.GetFileName(file)));
            }
        }
    }

    [Fact]
    public void CopyFileAndCopyFileAsyncReadFileUrls()
    {
        string src = TempDir() + "/config.json", tgt = TempDir() + "/out";
        File.WriteAllText(src, "{\"v\":1}");
        // The target is a folder, and the copied file keeps its source name. The async variant is
        // read back right after the call, so the file is expected to be in place by then.
        GameLuaWrappers.CopyFile("file://" + src, tgt);
        Assert.Equal("{\"v\":1}", File.ReadAllText(tgt + "/config.json"));
        GameLuaWrappers.CopyFileAsync("file://" + src, tgt + "/async");
        Assert.Equal("{\"v\":1}", File.ReadAllText(tgt + "/async/config.json"));
    }

    [Fact]
    public void CopyDirectoryCopiesATreeRefusesItsOwnInsideAndRemoveDeletes()
    {
        string src = TempDir(), tgt = TempDir() + "/copy";
        Directory.CreateDirectory(src + "/a/b");
        File.WriteAllText(src + "/a/b/c.txt", "c");
        File.WriteAllText(src + "/d.txt", "d");
        Assert.True(GameLuaWrappers.CopyDirectory(src, tgt));
        Assert.Equal("c", File.ReadAllText(tgt + "/a/b/c.txt"));
        Assert.Equal("d", File.ReadAllText(tgt + "/d.txt"));
        // Copying a folder into its own subfolder returns false and leaves no partial folder
        // behind. A sibling whose path merely begins with the source path is still accepted.
        Assert.False(GameLuaWrappers.CopyDirectory(src, src + "/a/inner"));
        Assert.False(Directory.Exists(src + "/a/inner"));
        Assert.True(GameLuaWrappers.CopyDirectory(src, src + "-backup"));
        Assert.Equal("d", File.ReadAllText(src + "-backup/d.txt"));
        GameLuaWrappers.RemoveDirectory(tgt);
        Assert.False(Directory.Exists(tgt));
    }

    [Fact]
    public void Md5DigestsOfStringsAndFiles()
    {
        string file = TempDir() + "/abc.txt";
        File.WriteAllText(file, "abc");
        // The string digest is lowercase hex and the 32-character file digest is uppercase. The
        // 16-character form is characters 8 to 23 of the uppercase digest. A missing file gives an
        // empty string, not an exception.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", GameLuaWrappers.EncryptWithMD5("abc"));
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", GameLuaWrappers.EncrypFileMD532(file));
        Assert.Equal("3CD24FB0D6963F7D", GameLuaWrappers.EncrypFileMD5(file));
        Assert.Equal("", GameLuaWrappers.EncrypFileMD5(file + ".missing"));
        Assert.Equal("", GameLuaWrappers.EncrypFileMD532(file + ".missing"));
    }

    [Fact]
    public void MiMemStreamReadsBackEveryTypeAndRoundTripsFiles()
    {
        var stream = new MiMemStream();
        // The values sit beyond the ranges of the signed types: 65000 needs ushort, 4000000000
        // needs uint, and -1 << 40 needs 64 bits.
        stream.WriteShort(-2); stream.WriteUShort(65000); stream.WriteInt32(-70000); stream.WriteUInt32(4000000000);
        stream.WriteInt64(-1L << 40); stream.WriteUInt64(ulong.MaxValue); stream.WriteFloat(1.5f); stream.WriteDouble(-0.125);
        stream.WriteBool(true); stream.WriteUChar(200); stream.WriteChar(-100); stream.WriteSTChar('龙');
        // The lengths are in characters, and shorter text is padded with NULs: "名字" reads back as
        // four characters and "name" as six.
        stream.WriteSTChars("名字", 4); stream.WriteSChars("name", 6);
        string path = TempDir() + "/stream.bin";
        Assert.True(stream.SaveFile(path));

        foreach (string source in new[] { path, "file://" + path })
        {
            var read = new MiMemStream();
            Assert.True(read.LoadFile(source));
            read.Position = 0;
            Assert.Equal(-2, read.ReadShort()); Assert.Equal(65000, read.ReadUShort());
            Assert.Equal(-70000, read.ReadInt32()); Assert.Equal(4000000000, read.ReadUInt32());
            Assert.Equal(-1L << 40, read.ReadInt64()); Assert.Equal(ulong.MaxValue, read.ReadUInt64());
            Assert.Equal(1.5f, read.ReadFloat()); Assert.Equal(-0.125, read.ReadDouble());
            Assert.True(read.ReadBool()); Assert.Equal(200, read.ReadUChar()); Assert.Equal(-100, read.ReadChar());
            Assert.Equal('龙', read.ReadSTChar());
            Assert.Equal("名字\0\0", read.ReadSTChars(4)); Assert.Equal("name\0\0", read.ReadSChars(6));
            // Ending exactly at Length shows each read consumed just the bytes its matching write
            // produced.
            Assert.Equal(read.Length, read.Position);
        }
        Assert.False(new MiMemStream().LoadFile(path + ".missing"));
    }
}
