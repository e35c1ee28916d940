-- GIF_GUIDEDATA 12
GI_GUIDE_DATA = { v = 12, quests = { q12 = "Kill ten boars", q15 = "Find the lost ring" } }
