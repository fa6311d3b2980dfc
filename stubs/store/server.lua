-- Stand-in for the Steam store's search API on this machine (lua5.1 with LuaSocket).
-- Usage: lua5.1 server.lua <port>. It answers GET /api/storesearch/?...&term=<text> with the
-- apps of its own list whose names hold the text (ignoring case), in the shape that
-- GameCatalog.SearchAsync reads: {"total":n,"items":[{"type":"app","name":...,"id":...}]}.
local socket = require("socket")

local apps = {
  { 3241660, "R.E.P.O." }, { 1091500, "Cyberpunk 2077" }, { 2138330, "Cyberpunk 2077: Phantom Liberty" },
  { 322330, "Don't Starve Together" }, { 219740, "Don't Starve" }, { 289070, "Sid Meier's Civilization VI" },
  { 8930, "Sid Meier's Civilization V" }, { 105600, "Terraria" }, { 413150, "Stardew Valley" },
  { 264710, "Subnautica" }, { 848450, "Subnautica: Below Zero" }, { 368360, "60 Seconds!" },
  { 646270, "60 Parsecs!" },
}

local function decode(text)
  text = text:gsub("+", " ")
  return (text:gsub("%%(%x%x)", function(hex) return string.char(tonumber(hex, 16)) end))
end

local function json(text)
  return '"' .. text:gsub('[%c"\\]', function(c) return string.format("\\u%04x", c:byte()) end) .. '"'
end

local function search(query)
  local term = decode(query:match("[?&]term=([^&]*)") or ""):lower()
  local items = {}
  for _, app in ipairs(apps) do
    if term ~= "" and app[2]:lower():find(term, 1, true) then
      items[#items + 1] = string.format('{"type":"app","name":%s,"id":%d}', json(app[2]), app[1])
    end
  end
  return string.format('{"total":%d,"items":[%s]}', #items, table.concat(items, ","))
end

local server = assert(socket.bind("127.0.0.1", tonumber(arg[1]) or 0))
print("listening on " .. select(2, server:getsockname()))
io.stdout:flush()
while true do
  local client = server:accept()
  client:settimeout(5)
  local request = client:receive("*l") or ""
  repeat local header = client:receive("*l") until not header or header == ""
  local path = request:match("^GET (%S+)")
  local status, body = "404 Not Found", "{}"
  if path and path:match("^/api/storesearch/") then status, body = "200 OK", search(path) end
  client:send("HTTP/1.1 " .. status .. "\r\nContent-Type: application/json\r\nContent-Length: " .. #body
    .. "\r\nConnection: close\r\n\r\n" .. body)
  client:close()
end
