
GuildInsightDB = {
	["rosterSnaps"] = {
		["Night Watch-Silvermoon"] = {
			["gname"] = "Night Watch",
			["grealm"] = "Silvermoon",
			["at"] = 1765500000,
			["total"] = 3,
			["n"] = 3,
			["full"] = 1,
			["members"] = {
				{
					["n"] = "Aria",
					["realm"] = "Silvermoon",
					["c"] = "MAGE",
					["rank"] = "Officer",
					["lv"] = 80,
					["rankIdx"] = 1,
					["lastOnlineDays"] = 0,
				}, -- [1]
				{
					["n"] = "Borin",
					["realm"] = "Silvermoon",
					["c"] = "WARRIOR",
					["rank"] = "Member",
					["lv"] = 80,
					["rankIdx"] = 3,
					["lastOnlineDays"] = 2,
				}, -- [2]
				{
					["n"] = "Cael",
					["realm"] = "Silvermoon",
					["c"] = "PRIEST",
					["rank"] = "Member",
					["lv"] = 79,
					["rankIdx"] = 3,
				}, -- [3]
			},
		},
	},
	["privacy"] = false,
}
