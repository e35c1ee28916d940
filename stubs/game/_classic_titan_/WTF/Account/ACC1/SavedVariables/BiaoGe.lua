
BiaoGe = {
	["History"] = {
		["ICC"] = {
			[261201203000] = {
				["boss1"] = {
					["difficultyID"] = 4,
					["zhuangbei1"] = "|cffa335ee|Hitem:50271::::::::80:::::|h[Item 50271]|h|r",
					["jine1"] = 1100,
				},
				["boss2"] = {
					["difficultyID"] = 4,
					["zhuangbei1"] = "|cffa335ee|Hitem:50272::::::::80:::::|h[Item 50272]|h|r",
					["jine1"] = 1200,
				},
				["boss3"] = {
					["difficultyID"] = 4,
					["zhuangbei1"] = "|cffa335ee|Hitem:50273::::::::80:::::|h[Item 50273]|h|r",
					["jine1"] = 1300,
				},
				["boss4"] = {
				},
				["boss5"] = {
					["jine4"] = 20,
					["jine5"] = 150,
				},
				["lockoutIDtbl"] = {
					{
						["instanceID"] = 631,
						["lockoutID"] = 77001,
						["realmID"] = 5001,
					}, -- [1]
				},
				["raidRoster"] = {
					["roster"] = {
						"Aria", -- [1]
						"Borin", -- [2]
					},
				},
			},
		},
	},
	["realmName"] = {
		[5001] = "Titan-Stormwind",
	},
	["playerInfo"] = {
		[5001] = {
			["Aria"] = {
				["class"] = "MAGE",
			},
		},
	},
}
BiaoGeVersion = "2.1.0"
