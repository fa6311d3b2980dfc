-- Stand-in for Civilization VI's game side: its tuner port (lua5.1 with LuaSocket). Run as the
-- game's Base/Binaries/Win64Steam/CivilizationVI.exe (a copy of lua5.1) so the program finds it
-- running. It listens on 127.0.0.1:4318 and speaks the tuner's frames: a little-endian int32
-- length (the body and its closing zero byte), a uint32 tag, then the body. "LSQ:" gets the state
-- list; "CMD:<state>:<script>" runs the script against a plain stand-in of the game objects, and
-- each print goes back as an output frame (tag 0xFFFFFFFF). After each command it prints its state
-- on standard output, so a run can see what changed.
local socket = require("socket")

local function player()
  local self = {
    gold = 100, faith = 50, envoys = 0,
    tech = 3, techProgress = 10, techCost = 80, techsDone = 0,
    civic = 2, civicProgress = 5, civicCost = 60, civicsDone = 0,
    production = 12345, productionDone = 0,
    units = { { damage = 30, moves = 0, attacks = 0 }, { damage = 15, moves = 1, attacks = 0 } },
  }
  local unitList = {}
  for _, unit in ipairs(self.units) do
    unitList[#unitList + 1] = {
      SetDamage = function(_, damage) unit.damage = damage end,
      state = unit,
    }
  end
  local culture = {
    -- Culture goes into the civic in progress; finishing it leaves no civic chosen.
    ChangeCurrentCulturalProgress = function(_, amount)
      if self.civic < 0 then return end
      self.civicProgress = self.civicProgress + amount
      if self.civicProgress >= self.civicCost then self.civic, self.civicProgress, self.civicsDone = -1, 0, self.civicsDone + 1 end
    end,
    GetProgressingCivic = function() return self.civic end,
    GetCultureCost = function() return self.civicCost end,
    GetCulturalProgress = function() return self.civicProgress end,
  }
  local techs = {
    GetResearchingTech = function() return self.tech end,
    GetResearchCost = function() return self.techCost end,
    -- Progress is kept for each tech, so the game asks which one; anything but an index errors.
    GetResearchProgress = function(_, tech)
      if type(tech) ~= "number" then error("bad argument #1 to 'GetResearchProgress' (number expected)") end
      return tech == self.tech and self.techProgress or 0
    end,
    ChangeCurrentResearchProgress = function(_, amount)
      self.techProgress = self.techProgress + amount
      if self.techProgress >= self.techCost then self.tech, self.techProgress, self.techsDone = -1, 0, self.techsDone + 1 end
    end,
  }
  local queue = {
    GetCurrentProductionTypeHash = function() return self.production end,
    FinishProgress = function() self.production, self.productionDone = 0, self.productionDone + 1 end,
  }
  local city = { GetBuildQueue = function() return queue end }
  self.api = {
    IsHuman = function() return true end,
    IsAlive = function() return true end,
    GetTreasury = function() return { ChangeGoldBalance = function(_, amount) self.gold = self.gold + amount end } end,
    GetReligion = function() return { ChangeFaithBalance = function(_, amount) self.faith = self.faith + amount end } end,
    GetCulture = function() return culture end,
    GetInfluence = function() return { ChangeTokensToGive = function(_, amount) self.envoys = self.envoys + amount end } end,
    GetTechs = function() return techs end,
    GetCities = function() return { GetCapitalCity = function() return city end } end,
    GetUnits = function() return { Members = function() return ipairs(unitList) end } end,
  }
  return self
end

local me = player()
local game = {
  GameConfiguration = { IsAnyMultiplayer = function() return false end },
  Game = { GetLocalPlayer = function() return 0 end },
  Players = { [0] = me.api },
  UnitManager = {
    RestoreMovementToFormation = function(unit) unit.state.moves = 2 end,
    RestoreUnitAttacks = function(unit) unit.state.attacks = 1 end,
  },
}

local function report()
  local units = {}
  for _, unit in ipairs(me.units) do units[#units + 1] = unit.damage .. "/" .. unit.moves .. "/" .. unit.attacks end
  print(string.format("gold=%d faith=%d envoys=%d tech=%d research=%d techs=%d civic=%d culture=%d civics=%d production=%d built=%d units=%s",
    me.gold, me.faith, me.envoys, me.tech, me.techProgress, me.techsDone, me.civic, me.civicProgress, me.civicsDone,
    me.production, me.productionDone, table.concat(units, ",")))
  io.stdout:flush()
end

local function word(number)
  local bytes = {}
  for index = 1, 4 do bytes[index] = string.char(number % 256); number = math.floor(number / 256) end
  return table.concat(bytes)
end

local function number(bytes, at)
  local b1, b2, b3, b4 = bytes:byte(at, at + 3)
  return b1 + b2 * 256 + b3 * 65536 + b4 * 16777216
end

local function send(client, tag, body)
  client:send(word(#body + 1) .. word(tag) .. body .. "\0")
end

-- Runs a script in an environment that holds the game objects; its prints are collected.
local function run(script)
  local printed = {}
  local environment = setmetatable({
    print = function(...)
      local parts = {}
      for index = 1, select("#", ...) do parts[index] = tostring((select(index, ...))) end
      printed[#printed + 1] = table.concat(parts, "\t")
    end,
  }, { __index = function(_, name) return game[name] or _G[name] end })
  local chunk, problem = loadstring(script, "tuner")
  if chunk then
    setfenv(chunk, environment)
    local ok, failure = pcall(chunk)
    if not ok then printed[#printed + 1] = tostring(failure) end
  else
    printed[#printed + 1] = problem
  end
  return printed
end

local server = assert(socket.bind("127.0.0.1", 4318))
while true do
  local client = server:accept()
  while true do
    local header = client:receive(8)
    if not header then break end
    local body = client:receive(number(header, 1)) or ""
    body = body:gsub("%z$", "")
    if body == "LSQ:" then
      send(client, 4, "0\0App UI\0" .. "1\0GameCore_Tuner")
    else
      local state, script = body:match("^CMD:(%d+):(.*)$")
      if state then
        local printed = run(script)
        report()
        for _, line in ipairs(printed) do send(client, 0xFFFFFFFF, state .. "\0GameCore_Tuner: " .. line) end
      end
    end
  end
  client:close()
end
