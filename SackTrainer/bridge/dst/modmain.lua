-- SackTrainer's mod for one-player worlds. DstTrainer puts `local expandedItems` (the item ids it
-- may order) above this line. About every second the mod saves the persistent string
-- sacktrainer_status_v1, "<session>|<last handled id or ->|<state>|<health %>|<hunger %>|<sanity %>|
-- <speed>|god:<0 or 1>" with "|items:<n>" after an item order, and reads sacktrainer_request_v1,
-- "<session>|<32-hex id>|<unix expiry>|<payload>": a request for this session, not expired and not
-- handled yet is applied once, and its id is echoed in the next status.
local G = GLOBAL
local STATUS, REQUEST = "sacktrainer_status_v1", "sacktrainer_request_v1"
-- Fixed while the world runs, so a request left from another world is skipped.
local session = string.format("%x-%x", G.os.time(), math.random(0, 16777215))
local handled = "-"
local speed = 1
-- How many the last item order gave, and the state of the one status after a repair that found
-- nothing to repair.
local items, outcome

local function solo()
  return G.TheNet:GetIsServer() and not G.TheNet:IsDedicated() and G.TheNet:GetServerMaxPlayers() == 1
end

local function percent(component)
  return math.floor(component:GetPercent() * 100 + 0.5)
end

local function setSpeed(player, multiplier)
  speed = multiplier
  if multiplier == 1 then
    player.components.locomotor:RemoveExternalSpeedMultiplier(player, "sacktrainer")
  else
    player.components.locomotor:SetExternalSpeedMultiplier(player, "sacktrainer", multiplier)
  end
end

local function repair(player)
  local repaired = false
  for _, slot in pairs(G.EQUIPSLOTS) do
    local item = player.components.inventory:GetEquippedItem(slot)
    for _, name in ipairs({ "finiteuses", "armor", "fueled" }) do
      if item and item.components[name] then
        item.components[name]:SetPercent(1)
        repaired = true
      end
    end
  end
  if not repaired then return "no-equipment" end
end

-- Gives up to count of a listed prefab and answers how many went into the inventory.
local function give(player, prefab, count)
  if not expandedItems[prefab] or count < 1 or count > 20 then return nil end
  local inventory, given = player.components.inventory, 0
  for _ = 1, count do
    local item = G.SpawnPrefab(prefab)
    if not item then break end
    if inventory:CanAcceptCount(item, 1) < 1 or not inventory:GiveItem(item) then
      item:Remove()
      break
    end
    given = given + 1
  end
  return given
end

local actions = {
  a = function(player) player.components.health:SetPercent(1) end,
  r = function(player)
    player.components.health:SetPercent(1)
    player.components.hunger:SetPercent(1)
    player.components.sanity:SetPercent(1)
  end,
  h = function(player) player.components.hunger:SetPercent(1) end,
  s = function(player) player.components.sanity:SetPercent(1) end,
  m = function(player) player.components.moisture:SetPercent(0) end,
  t = function(player) player.components.temperature:SetTemperature(25) end,
  f = function(player) setSpeed(player, 2) end,
  p = function(player) setSpeed(player, 3) end,
  n = function(player) setSpeed(player, 1) end,
  k = repair,
  g = function(player) player.components.health:SetInvincible(true) end,
  d = function(player) player.components.health:SetInvincible(false) end,
  q = function() end,
}

local function handle(request)
  local owner, id, expiry, payload = request:match("^([%x%-]+)|(%x+)|(%d+)|(.+)$")
  if owner ~= session or #id ~= 32 or id == handled or tonumber(expiry) < G.os.time() then return end
  handled, items, outcome = id, nil, nil
  local player = G.ThePlayer
  if not player or not solo() then return end
  local prefab, count = payload:match("^i:([%w_]+):(%d+)$")
  if prefab then
    items = give(player, prefab, tonumber(count))
  elseif actions[payload] then
    outcome = actions[payload](player)
  end
end

local function save()
  local player = G.ThePlayer
  local state = not player and "world" or not solo() and "solo" or outcome or "ready"
  outcome = nil
  local status
  if player then
    local parts = player.components
    status = string.format("%s|%s|%s|%d|%d|%d|%d|god:%d", session, handled, state, percent(parts.health),
      percent(parts.hunger), percent(parts.sanity), speed, parts.health.invincible and 1 or 0)
  else
    status = string.format("%s|%s|world|0|0|0|1|god:0", session, handled)
  end
  if items then status = status .. "|items:" .. items end
  G.TheSim:SetPersistentString(STATUS, status, false)
end

AddSimPostInit(function()
  G.TheWorld:DoPeriodicTask(1, function()
    G.TheSim:GetPersistentString(REQUEST, function(loaded, request)
      if loaded and request then handle(request) end
      save()
    end)
  end)
end)
