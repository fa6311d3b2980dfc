-- Stand-in for Cyberpunk 2077 with Cyber Engine Tweaks (lua5.1 with LuaSocket). Run as the game's
-- bin/x64/Cyberpunk2077.exe (a copy of lua5.1) so the program finds it running:
--   Cyberpunk2077.exe game.lua <game folder>
-- It loads init.lua of each folder in bin/x64/plugins/cyber_engine_tweaks/mods/ with a plain
-- stand-in of the globals that the SackTrainer mod calls (event registration, the folder listing and
-- file calls inside the mod's folder, and the game calls over plain state), then runs the update
-- event about 30 times a second until it is stopped. The player is loaded after one second. The
-- state is printed whenever it changes.
local socket = require("socket")
local mods = arg[1] .. "/bin/x64/plugins/cyber_engine_tweaks/mods/"

local function quoted(path) return "'" .. path:gsub("'", "'\\''") .. "'" end
local function list(folder)
  local names, listing = {}, io.popen("ls -1A " .. quoted(folder) .. " 2>/dev/null")
  for name in listing:lines() do names[#names + 1] = name end
  listing:close()
  return names
end

local records = {}
for _, id in ipairs({ "Items.money", "Ammo.HandgunAmmo", "Ammo.RifleAmmo", "Ammo.ShotgunAmmo", "Ammo.SniperRifleAmmo",
  "Items.CommonMaterial1", "Items.UncommonMaterial1", "Items.RareMaterial1", "Items.EpicMaterial1", "Items.LegendaryMaterial1",
  "Items.QuickHackUncommonMaterial1", "Items.QuickHackRareMaterial1", "Items.QuickHackEpicMaterial1",
  "Items.QuickHackLegendaryMaterial1", "Items.SQ031_Samurai_Jacket" }) do records[id] = { id = id } end

local state = { items = {}, attributes = 0, perks = 0, level = 12, health = 120, maxHealth = 400, god = {} }
local player = { GetEntityID = function() return "player" end }
local loaded = false

local Game = {
  GetPlayer = function() return loaded and player or nil end,
  AddToInventory = function(id, count)
    if records[id] then state.items[id] = (state.items[id] or 0) + count end
  end,
  GiveDevPoints = function(kind, count)
    if kind == "Attribute" then state.attributes = state.attributes + count elseif kind == "Primary" then state.perks = state.perks + count end
  end,
  SetLevel = function(kind, level) if kind == "Level" then state.level = level end end,
  GetStatsSystem = function()
    return { GetStatValue = function(_, _, stat) if stat == "Level" then return state.level end return 0 end }
  end,
  GetStatPoolsSystem = function()
    return { RequestSettingStatPoolMaxValue = function(_, _, pool) if pool == "Health" then state.health = state.maxHealth end end }
  end,
  GetGodModeSystem = function()
    return {
      AddGodMode = function(_, _, kind, source) state.god[source] = kind end,
      ClearGodMode = function(_, _, source) state.god[source] = nil end,
      HasGodMode = function(_, _, kind)
        for _, held in pairs(state.god) do if held == kind then return true end end
        return false
      end,
    }
  end,
  GetTransactionSystem = function()
    return { GetItemQuantity = function(_, _, item) return state.items[item] or 0 end }
  end,
}

local updates = {}
for _, name in ipairs(list(mods)) do
  local folder = mods .. name .. "/"
  local init = loadfile(folder .. "init.lua")
  if init then
    setfenv(init, {
      registerForEvent = function(event, handler) if event == "onUpdate" then updates[#updates + 1] = handler end end,
      dir = function(path)
        local entries = {}
        for _, entry in ipairs(list(folder .. path)) do entries[#entries + 1] = { name = entry, type = "file" } end
        return entries
      end,
      io = { open = function(path, mode) return io.open(folder .. path, mode) end },
      os = {
        time = os.time,
        remove = function(path) return os.remove(folder .. path) end,
        rename = function(from, to) return os.rename(folder .. from, folder .. to) end,
      },
      Game = Game,
      TweakDB = { GetRecord = function(_, id) return records[id] end },
      TweakDBID = { new = function(id) return id end },
      ItemID = { FromTDBID = function(id) return id end },
      CName = { new = function(name) return name end },
      gameGodModeType = { Invulnerable = "Invulnerable" },
      gamedataStatPoolType = { Health = "Health" },
      gamedataStatType = { Level = "Level" },
      string = string, ipairs = ipairs, pcall = pcall, tonumber = tonumber,
    })
    init()
  end
end

local started, shown = socket.gettime(), nil
while true do
  socket.sleep(1 / 30)
  loaded = loaded or socket.gettime() - started >= 1
  for _, update in ipairs(updates) do update(1 / 30) end
  local items = {}
  for id, count in pairs(state.items) do items[#items + 1] = id .. ":" .. count end
  table.sort(items)
  local line = string.format("attributes=%d perks=%d level=%d health=%d god=%s items=%s", state.attributes, state.perks,
    state.level, state.health, tostring(next(state.god) ~= nil), table.concat(items, ","))
  if line ~= shown then print(line); io.stdout:flush(); shown = line end
end
