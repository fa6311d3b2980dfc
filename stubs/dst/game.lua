-- Stand-in for Don't Starve Together hosting a one-player world (lua5.1 with LuaSocket). Run as the
-- game's bin64/dontstarve_steam_x64.exe (a copy of lua5.1) so the program finds it running:
--   dontstarve_steam_x64.exe game.lua <game folder> [bare] [full] [multiplayer]
-- It runs mods/modsettings.lua, loads each mod that it force-enables with a plain stand-in of the
-- game API members that the SackTrainer mod calls, and ticks the world every 0.1 s until it is
-- stopped. Persistent strings are files with the game's header in
-- $HOME/Klei/DoNotStarveTogether/client_save/. "bare" starts with nothing equipped, "full" with a
-- full inventory, "multiplayer" in a world for six players. The player's state is printed whenever
-- it changes.
local socket = require("socket")
local root, options = arg[1], {}
for index = 2, #arg do options[arg[index]] = true end
local saves = os.getenv("HOME") .. "/Klei/DoNotStarveTogether/client_save/"
os.execute("mkdir -p '" .. saves .. "'")
local HEADER = "KLEI     1 "

local clock, tasks = 0, {}
local function entity(prefab)
  local self = { prefab = prefab, components = {} }
  function self:DoPeriodicTask(period, task) tasks[#tasks + 1] = { period = period, task = task, due = clock + period } end
  function self:Remove() self.removed = true end
  return self
end

-- A value from 0 to its maximum, read and set as a fraction.
local function meter(value, maximum)
  local self = { current = value, maximum = maximum }
  function self:GetPercent() return self.current / self.maximum end
  function self:SetPercent(fraction) self.current = fraction * self.maximum end
  return self
end

local function SpawnPrefab(prefab)
  local item = entity(prefab)
  if prefab == "axe" then item.components.finiteuses = meter(40, 100) end
  return item
end

-- Fifteen slots; a slot holds up to 40 of one prefab.
local function inventory(player)
  local self = { slots = {}, equipped = {} }
  function self:GetEquippedItem(slot) return self.equipped[slot] end
  function self:CanAcceptCount(item, count)
    local room = 0
    for index = 1, 15 do
      local slot = self.slots[index]
      if not slot then room = room + 40 elseif slot.prefab == item.prefab then room = room + 40 - slot.count end
    end
    return math.min(room, count)
  end
  function self:GiveItem(item)
    for index = 1, 15 do
      local slot = self.slots[index]
      if slot and slot.prefab == item.prefab and slot.count < 40 then slot.count = slot.count + 1; return true end
    end
    for index = 1, 15 do
      if not self.slots[index] then self.slots[index] = { prefab = item.prefab, count = 1 }; return true end
    end
    return false
  end
  function self:Count(prefab)
    local total = 0
    for _, slot in pairs(self.slots) do if slot.prefab == prefab then total = total + slot.count end end
    return total
  end
  if not options.bare then self.equipped.hands = SpawnPrefab("axe") end
  if options.full then for index = 1, 15 do self.slots[index] = { prefab = "rocks", count = 40 } end end
  return self
end

local player = entity("wilson")
local parts = player.components
parts.health = meter(75, 150)
function parts.health:SetInvincible(on) self.invincible = on end
parts.hunger = meter(60, 150)
parts.sanity = meter(120, 200)
parts.moisture = meter(70, 100)
parts.temperature = { current = 5 }
function parts.temperature:SetTemperature(value) self.current = value end
parts.locomotor = { multipliers = {} }
function parts.locomotor:SetExternalSpeedMultiplier(source, key, multiplier) self.multipliers[key] = multiplier end
function parts.locomotor:RemoveExternalSpeedMultiplier(source, key) self.multipliers[key] = nil end
function parts.locomotor:Speed()
  local speed = 1
  for _, multiplier in pairs(self.multipliers) do speed = speed * multiplier end
  return speed
end
parts.inventory = inventory(player)

local GLOBAL = {
  os = os,
  EQUIPSLOTS = { HANDS = "hands", HEAD = "head", BODY = "body" },
  SpawnPrefab = SpawnPrefab,
  ThePlayer = player,
  TheWorld = entity("forest"),
  TheNet = {
    GetIsServer = function() return true end,
    IsDedicated = function() return false end,
    GetServerMaxPlayers = function() return options.multiplayer and 6 or 1 end,
  },
  TheSim = {
    SetPersistentString = function(_, name, data)
      local file = io.open(saves .. name .. ".tmp", "wb")
      file:write(HEADER .. data)
      file:close()
      os.rename(saves .. name .. ".tmp", saves .. name)
    end,
    GetPersistentString = function(_, name, done)
      local file = io.open(saves .. name, "rb")
      if not file then return done(false, "") end
      local data = file:read("*a")
      file:close()
      if data:sub(1, #HEADER) == HEADER then data = data:sub(#HEADER + 1) end
      done(true, data)
    end,
  },
}

local enabled, postInits = {}, {}
local settings = loadfile(root .. "/mods/modsettings.lua")
if settings then
  setfenv(settings, { ForceEnableMod = function(name) enabled[#enabled + 1] = name end })
  settings()
end
for _, name in ipairs(enabled) do
  local mod = assert(loadfile(root .. "/mods/" .. name .. "/modmain.lua"))
  setfenv(mod, {
    GLOBAL = GLOBAL, modname = name, AddSimPostInit = function(init) postInits[#postInits + 1] = init end,
    string = string, math = math, pairs = pairs, ipairs = ipairs, tonumber = tonumber,
  })
  mod()
end
for _, init in ipairs(postInits) do init() end

local shown
while true do
  socket.sleep(0.1)
  clock = clock + 0.1
  for _, task in ipairs(tasks) do
    if clock >= task.due then task.due = task.due + task.period; task.task() end
  end
  local state = string.format("health=%d hunger=%d sanity=%d wetness=%d temperature=%d speed=%d god=%s tool=%s logs=%d",
    parts.health.current, parts.hunger.current, parts.sanity.current, parts.moisture.current, parts.temperature.current,
    parts.locomotor:Speed(), tostring(parts.health.invincible == true),
    parts.inventory.equipped.hands and math.floor(parts.inventory.equipped.hands.components.finiteuses:GetPercent() * 100) or "-",
    parts.inventory:Count("log"))
  if state ~= shown then print(state); io.stdout:flush(); shown = state end
end
