/*
 * Parses one field descriptor of a network message rule from text such as "hp(1,4,4,0)", which
 * gives name hp, container type 1, base type 4, base size 4 and length 0. Parsing runs character
 * by character and tracks parenthesis depth, so only commas at depth 1 split fields and a nested
 * rule can sit in the base-type slot. A base-type field longer than two characters is parsed as a
 * nested NetWorkRule and marks the field as base type 12. Size then works out the byte size from
 * the nested rule or from base size times length.
 */
using System;

namespace JalbeRix
{
    /// <summary>
    /// 网络消息结构数据，当是结构类型时用到
    /// </summary>
    public class NetWorkRuleData
    {
        private String _Name;
        private int _ConType;
        private int _BaseType;
        private int _BaseSize;	//字符串最大长度
        private int _Len;

        /// <summary>
        /// This holds the length text when it is not an integer; Size then falls back to 1.
        /// </summary>
        private string _TmpLenStr;         //当前结构的长度，字符串形式
        private string _TmpSizeStr;         //当前结构的长度，字符串形式
        private NetWorkRule _Rule;

        public int ConType { get { return _ConType; } }
        public int BaseType { get { return _BaseType; } }
        public int BaseSize { get { return _BaseSize; } }
        public int Len { get { return _Len; } }
        public string LenStr { get { return _TmpLenStr; } }
        public string ServerSizeStr { get { return _TmpSizeStr; } }
        public NetWorkRule StructData { get { return _Rule; } }

        /// <summary>
        /// 户获当前结构的数据大小
        /// </summary>
        public int Size
        {
            get
            {
                // A nested structure's size is its rule size multiplied by the length, or a single
                // rule size when the length is 0: a rule of size 6 with length 3 gives 18.
                if( _Rule != null )
                {
                    if( _Len > 0 )
                    {
                        return _Rule.Size * _Len;
                    }

                    return _Rule.Size;
                }
                else
                {
                    // A plain field counts as base size times length only when the length was
                    // numeric; "arr(1,4,4,10)" gives 40.
                    if( _Len > 0 && _TmpLenStr == "" )
                    {
                        return _BaseSize * _Len;
                    }
                }

                // Non-array plain fields and fields with a non-numeric length are counted as one
                // byte.
                return 1;
            }
        }

        //Default
        public NetWorkRuleData()
        {
            _Name = "";
            _ConType = 0;
            _BaseSize = 0;
            _BaseType = 0;
            _Len = 0;
            _TmpLenStr = "";
            _Rule = null;
            _TmpSizeStr = "";
        }

        //from string
        public NetWorkRuleData( string data )
        {
            _Name = "";
            _BaseSize = 0;
            _BaseType = 0;
            _Len = 0;
            _TmpLenStr = "";
            _TmpSizeStr = "";
            _Rule = null;
            _ConType = 0;

            ParseData( data );
        }

        public string Name
        {
            get { return _Name; }
        }

        public void ParseData( string data )
        {
            // An empty descriptor is logged and leaves every field at its default; a null
            // descriptor passes this check and throws on data.Length.
            if( data == "" )
            {
                Debug.LogError( "Error Parser Data : nil" );
                return;
            }

            int iSize = data.Length;
            int iPos = 0;
            int iPos1 = 0;
            int iPos2 = 0;

            for( int i = 0; i < iSize; i++ )
            {
                char c = data[i];

                if( c == '(' )
                {
                    if( iPos == 0 )
                    {
                        // The name is everything before the first '(' at depth 0.
                        _Name = data.Substring( 0, i );
                        // An '@' after the first character splits a server size text off the name:
                        // "v@30(…)" gives name v and ServerSizeStr "30". An '@' at index 0 is left
                        // in the name.
                        int v = _Name.IndexOf("@");
                        if (v > 0)  // 这是处理服务器传自定义结构长度，如( Str(0,0@30))
                        {
                            string p = data.Substring(0, v);
                            string s = data.Substring(v+1, i-v-1);
                            _Name = p;
                            _TmpSizeStr = s;
                        }
                        iPos1 = i;
                    }
                    ++iPos;
                }
                else if( c == ',' )
                {
                    // Only commas at depth 1 split fields, so commas inside a nested rule are
                    // skipped; iPos2 counts fields, and any comma after the third is ignored.
                    if( iPos == 1 )
                    {
                        if( iPos2 == 0 )
                        {
                            string strTmp = data.Substring( iPos1 + 1, i - ( iPos1 + 1 ) );
                            _ConType = Convert.ToInt32( strTmp );
                            iPos1 = i;
                            ++iPos2;
                        }
                        else if( iPos2 == 1 )
                        {
                            string strTmp = data.Substring( iPos1 + 1, i - ( iPos1 + 1 ) );
                            // Text of one or two characters is read as a numeric base type, while
                            // longer text, for example a parenthesized sub-descriptor, becomes a
                            // nested rule.
                            if( strTmp.Length > 2 )
                            {
                                _Rule = new NetWorkRule( strTmp );
                                _BaseType = 12;
                            }
                            else
                            {
                                // Convert.ToInt32 throws FormatException on a short non-numeric
                                // value, as it does for the container type and base size fields.
                                _BaseType = Convert.ToInt32( strTmp );
                            }

                            iPos1 = i;
                            ++iPos2;
                        }
                        else if( iPos2 == 2 )
                        {
                            string strTmp = data.Substring( iPos1 + 1, i - ( iPos1 + 1 ) );
                            _BaseSize = Convert.ToInt32( strTmp );
                            iPos1 = i;
                            ++iPos2;
                        }
                    }
                }
                else if( c == ')' )
                {
                    --iPos;

                    if( iPos == 0 )
                    {
                        // The final field is always taken as the length, whatever comes before it;
                        // "x(1,5)" therefore sets length 5 and leaves base type 0.
                        string strTmp = data.Substring( iPos1 + 1, i - ( iPos1 + 1 ) );
                        int val = 0;
                        if (int.TryParse(strTmp, out val))
                        {
                            _Len = val;
                        }
                        else
                        {
                            _TmpLenStr = strTmp;
                        }
                        iPos2 = 0;
                    }
                }
            }
        }

        public override string ToString()
        {
            // The output shows the four numeric fields and, for base type 12, the nested rule's
            // own text after "=>".
            string ret = string.Format("({0},{1},{2},{3})",_ConType,_BaseType, _BaseSize, _Len);
            if (_BaseType == 12)
            {
                ret += "=>";
                ret += _Rule.ToString();
            }
            return ret;
        }
    }
}
