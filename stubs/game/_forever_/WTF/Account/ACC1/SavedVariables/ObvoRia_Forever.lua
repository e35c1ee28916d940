
ObvoRiaForeverDB = {
	["chars"] = {
		["Vesna-Forever"] = {
			["name"] = "Vesna",
			["realm"] = "Forever",
			["class"] = "HUNTER",
			["level"] = 42,
			["deaths"] = 3,
			["levelTimes"] = {
				120, -- [1]
				340, -- [2]
				nil, -- [3]
				610, -- [4]
			},
		},
	},
	["loot"] = {
		{
			["item"] = 19019,
			["zone"] = "Molten Core",
			["boss"] = "Ragnaros",
		}, -- [1]
	},
	["recipes"] = {
		[12345] = "Vendor",
	},
}
