
ObvoRiaTitanDB = {
	["talentObs"] = {
		["MAGE:Fire"] = {
			["build"] = "2-3-1-3",
			["n"] = 4,
			["ts"] = 1765500000,
		},
		["PRIEST:Holy"] = {
			["build"] = "1-1-3-2",
			["n"] = 1,
			["ts"] = 1765400000,
		},
	},
	["gprice"] = {
		["stamp"] = {
		},
	},
}
