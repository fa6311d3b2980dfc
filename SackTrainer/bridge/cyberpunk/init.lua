-- SackTrainer's Cyber Engine Tweaks mod. It watches channel/ for "request-<32 hex>" files holding
-- "<action>|<unix expiry>" or "i:<item id>:<count>|<unix expiry>". An expired or malformed request
-- is deleted unanswered; any other is deleted, applied once and answered by "reply-<same id>",
-- written under a temporary name and then renamed so it is read whole: "world" while no player is
-- loaded, "error" when the action fails, else "ready", with "|god:<0 or 1>" for g, d and q and
-- "|items:<n>" (how many were added) for an item order.
local CHANNEL = "channel/"
local SOURCE = CName.new("SackTrainer")
local waited = 0

local function give(items, count)
  for _, id in ipairs(items) do Game.AddToInventory(id, count) end
end

local function god(player)
  return Game.GetGodModeSystem():HasGodMode(player:GetEntityID(), gameGodModeType.Invulnerable)
end

local ammo = { "Ammo.HandgunAmmo", "Ammo.RifleAmmo", "Ammo.ShotgunAmmo", "Ammo.SniperRifleAmmo" }
local actions = {
  a = function() give({ "Items.money" }, 10000) end,
  m = function() give({ "Items.money" }, 100000) end,
  b = function() give(ammo, 200) end,
  c = function() give({ "Items.CommonMaterial1", "Items.UncommonMaterial1", "Items.RareMaterial1", "Items.EpicMaterial1", "Items.LegendaryMaterial1" }, 100) end,
  h = function() give({ "Items.QuickHackUncommonMaterial1", "Items.QuickHackRareMaterial1", "Items.QuickHackEpicMaterial1", "Items.QuickHackLegendaryMaterial1" }, 50) end,
  t = function() Game.GiveDevPoints("Attribute", 1) end,
  p = function() Game.GiveDevPoints("Primary", 1) end,
  l = function(player)
    Game.GetStatPoolsSystem():RequestSettingStatPoolMaxValue(player:GetEntityID(), gamedataStatPoolType.Health, player)
    give(ammo, 200)
  end,
  s = function(player)
    Game.SetLevel("Level", Game.GetStatsSystem():GetStatValue(player:GetEntityID(), gamedataStatType.Level) + 1)
  end,
  g = function(player) Game.GetGodModeSystem():AddGodMode(player:GetEntityID(), gameGodModeType.Invulnerable, SOURCE) end,
  d = function(player) Game.GetGodModeSystem():ClearGodMode(player:GetEntityID(), SOURCE) end,
  q = function() end,
}

-- Adds count of a TweakDB item and answers how many the inventory gained.
local function order(player, id, count)
  if not TweakDB:GetRecord(id) then return "error" end
  local transactions, item = Game.GetTransactionSystem(), ItemID.FromTDBID(TweakDBID.new(id))
  local before = transactions:GetItemQuantity(player, item)
  Game.AddToInventory(id, count)
  return "ready|items:" .. (transactions:GetItemQuantity(player, item) - before)
end

local function answer(request)
  local player = Game.GetPlayer()
  if not player then return "world" end
  local id, count = request:match("^i:([%w_.]+):(%d+)$")
  if id then return order(player, id, tonumber(count)) end
  local ok = pcall(actions[request], player)
  if not ok then return "error" end
  if request == "g" or request == "d" or request == "q" then return "ready|god:" .. (god(player) and 1 or 0) end
  return "ready"
end

local function poll()
  for _, entry in ipairs(dir(CHANNEL) or {}) do
    local id = entry.name:match("^request%-(%x+)$")
    if id and #id == 32 then
      local file = io.open(CHANNEL .. entry.name, "r")
      local text = file and file:read("*a") or ""
      if file then file:close() end
      os.remove(CHANNEL .. entry.name)
      local request, expiry = text:match("^([^|]+)|(%d+)$")
      if request and tonumber(expiry) >= os.time() and (actions[request] or request:match("^i:[%w_.]+:%d+$")) then
        local reply = io.open(CHANNEL .. "reply-" .. id .. ".tmp", "w")
        reply:write(answer(request))
        reply:close()
        os.rename(CHANNEL .. "reply-" .. id .. ".tmp", CHANNEL .. "reply-" .. id)
      end
    end
  end
end

registerForEvent("onUpdate", function(delta)
  -- The folder is read about ten times a second, not every frame.
  waited = waited + delta
  if waited < 0.1 then return end
  waited = 0
  poll()
end)
