
ObvoRiaDB = {
	["characters"] = {
		["Aria-Silvermoon"] = {
			["guid"] = "Player-3391-0A1B2C3D",
			["class"] = "MAGE",
			["level"] = 80,
		},
	},
	["rollGotBy"] = {
		["Player-3391-0A1B2C3D"] = {
			[63] = {
				["212400#16"] = {
					[212400] = true,
				},
				["212401"] = {
					[212401] = true,
					[212402] = false,
				},
			},
		},
	},
	["settings"] = {
		["scale"] = 1.25,
		["note"] = "Aria's \"main\"\\alt",
	},
}
