-- The game's main script, run by GameMgr.
local buffer = BufferWrap.New()
print("BufferWrap.New(): " .. tostring(buffer))
local ok, err = pcall(BufferWrap.New, 1)
print("BufferWrap.New(1): " .. tostring(ok) .. ", " .. err)
