-- Rows for the job tests and manual runs: ./start.sh tests/data/jobs.sql (loaded after pelrodex.sql).
-- Every table is fresh, so IDENTITY ids count 1, 2, 3... in insert order; the id of each row is in the comment beside it.
-- Later job issues add their own sections at the end; keep ids of earlier rows as they are.
--
-- API users (header integration_api_key; ApiUserType: 0 None, 1 MelveNor, 2 JalvoLin, 3 MediaBox):
--   id key               type      what it is for
--   1  key-melvenor      MelveNor  mp 1.0/1.1: network 1, schedules 1 (scale 1) and 2 (scale 2), categories 1 and 2,
--                                  allowedBlocks AllMedia, daysLimit 180; its play history is ph 1 and 3.
--   2  key-jalvolin      JalvoLin  mp 1.0/1.1 (reseller: no plan locks): schedule 1 (scale 1), category 3,
--                                  allowedBlocks OnlyExplicitly (play blocks 1 and 4), daysLimit 30,
--                                  createMediaPlan/modifyMediaPlan only New, Agreed, Reserved.
--   3  key-none          None      matches no API version; configJson NULL.
--   4  key-deleted       MelveNor  deleted = 1: the key is refused; configJson NULL.
--   5  key-mediabox      MediaBox  rp 1.1-mb: schedules 1 (scale 1) and 2 (scale 2), phCategoryId 4, allowedBlocks All;
--                                  players 1-3, profiles 1-4. Also the user that api/Test/mp/MediaItems/{id}/Content uses (id 5).
--   6  key-mediabox-2    MediaBox  "another user": schedule 1 (scale 1), phCategoryId 5, apiConfig {} (all defaults),
--                                  allowedBlocks AllMedia; player 4, profile 5.
-- USERS n owns covenantee n, and covenantee n is API user n's (USERS.Login/password sign in to the content server).
-- Networks: 1 'Radio One' (schedules 1-3; 3 is granted to no one), 2 'Radio Two' (schedule 4, no grid, no grants).
-- Grid: network 1 only, from 2020-01-01: working days (week_day 8), weekend (9), 31 December (fixed date); every hour.
-- Not here: mp_settings (the code falls back to its defaults: VAT off at 20, round 2, spot 30000 ms, name check on; values
-- are BinaryFormatter bytes), media plans, ApiUserHooks (apiUserId, url, configJson {"callbackHeaders": {...}}: hook
-- tests add their own), and content bytes (the Solrovan stand-in answers 404 to a download until content is uploaded).

-- ---------------------------------------------------------------- users, covenantees, networks, schedules
INSERT INTO USERS (Login, password) VALUES ('melvenor', 'melvenor-pw')     -- 1
INSERT INTO USERS (Login, password) VALUES ('jalvolin', 'jalvolin-pw')     -- 2
INSERT INTO USERS (Login, password) VALUES ('none', 'none-pw')             -- 3
INSERT INTO USERS (Login, password) VALUES ('retired', 'retired-pw')       -- 4
INSERT INTO USERS (Login, password) VALUES ('mediabox', 'mediabox-pw')     -- 5
INSERT INTO USERS (Login, password) VALUES ('mediabox2', 'mediabox2-pw')   -- 6
GO
INSERT INTO mp_covenantees (users_id, name) VALUES (1, 'MelveNor agency')  -- 1
INSERT INTO mp_covenantees (users_id, name) VALUES (2, 'JalvoLin reseller') -- 2
INSERT INTO mp_covenantees (users_id, name) VALUES (3, 'No type')          -- 3
INSERT INTO mp_covenantees (users_id, name) VALUES (4, 'Retired partner')  -- 4
INSERT INTO mp_covenantees (users_id, name) VALUES (5, 'MediaBox stores')  -- 5
INSERT INTO mp_covenantees (users_id, name) VALUES (6, 'MediaBox chain 2') -- 6
GO
INSERT INTO NETWORKS (name, location) VALUES ('Radio One', 'Capital')      -- 1
INSERT INTO NETWORKS (name, location) VALUES ('Radio Two', 'Harbour')      -- 2
GO
INSERT INTO SCHEDULES (name, path, manual_load, disabled, network_id, rotate_music) VALUES ('One Main', '/schedules/one-main', 0, 0, 1, 0)         -- 1
INSERT INTO SCHEDULES (name, path, manual_load, disabled, network_id, rotate_music) VALUES ('One Regional', '/schedules/one-regional', 0, 0, 1, 0) -- 2
INSERT INTO SCHEDULES (name, path, manual_load, disabled, network_id, rotate_music) VALUES ('One Night', '/schedules/one-night', 0, 0, 1, 0)       -- 3
INSERT INTO SCHEDULES (name, path, manual_load, disabled, network_id, rotate_music) VALUES ('Two Main', '/schedules/two-main', 0, 0, 2, 0)         -- 4
GO

-- ---------------------------------------------------------------- media categories (ATTRIB_VALS.Type = MediaType: 1 Commercials, 2 Jingles, 5 News)
INSERT INTO ATTRIBS (Name, Type) VALUES ('Media categories', 1)            -- 1 (attr_id 1 = media categories)
GO
INSERT INTO ATTRIB_VALS (attr_id, Name, Type) VALUES (1, 'MelveNor commercials', 1)  -- 1
INSERT INTO ATTRIB_VALS (attr_id, Name, Type) VALUES (1, 'MelveNor news', 5)         -- 2
INSERT INTO ATTRIB_VALS (attr_id, Name, Type) VALUES (1, 'JalvoLin commercials', 1)  -- 3
INSERT INTO ATTRIB_VALS (attr_id, Name, Type) VALUES (1, 'MediaBox content', 1)      -- 4
INSERT INTO ATTRIB_VALS (attr_id, Name, Type) VALUES (1, 'MediaBox-2 content', 1)    -- 5
INSERT INTO ATTRIB_VALS (attr_id, Name, Type) VALUES (1, 'Station jingles', 2)       -- 6 (no user's)
GO

-- ---------------------------------------------------------------- tariff scales (day: 0 working day, 1 weekend, 9 the date in `date`, 10 any day;
-- tariff_type: 0 per second, 1 for placement, 2 for stepping; only show_type 3 (All) is read; spot_duration in s)
INSERT INTO mp_tariff_scales (schedules_id, begin_date, type, max_persent, exchange, network_id, name, default_scale, hide)
    VALUES (1, '2020-01-01 00:00:00', 0, 20, 0, 1, 'One Main per second', 1, 0)   -- 1
INSERT INTO mp_tariff_scales (schedules_id, begin_date, type, max_persent, exchange, network_id, name, default_scale, hide)
    VALUES (2, '2020-01-01 00:00:00', 0, 20, 0, 1, 'One Regional placement', 1, 0) -- 2
GO
INSERT INTO mp_base_costs (tariff_scales_id, date, day, cost, hour, show_type, tariff_type, spot_duration) VALUES (1, NULL, 0, 3.00, 8, 3, 0, 30)   -- 1 working day 08
INSERT INTO mp_base_costs (tariff_scales_id, date, day, cost, hour, show_type, tariff_type, spot_duration) VALUES (1, NULL, 0, 2.00, 12, 3, 0, 30)  -- 2 working day 12
INSERT INTO mp_base_costs (tariff_scales_id, date, day, cost, hour, show_type, tariff_type, spot_duration) VALUES (1, NULL, 0, 4.00, 18, 3, 0, 30)  -- 3 working day 18
INSERT INTO mp_base_costs (tariff_scales_id, date, day, cost, hour, show_type, tariff_type, spot_duration) VALUES (1, NULL, 1, 1.50, 8, 3, 0, 30)   -- 4 weekend 08
INSERT INTO mp_base_costs (tariff_scales_id, date, day, cost, hour, show_type, tariff_type, spot_duration) VALUES (1, NULL, 1, 1.00, 12, 3, 0, 30)  -- 5 weekend 12
INSERT INTO mp_base_costs (tariff_scales_id, date, day, cost, hour, show_type, tariff_type, spot_duration) VALUES (1, '2020-12-31 00:00:00', 9, 10.00, 12, 3, 0, 30) -- 6 every 31 December 12
INSERT INTO mp_base_costs (tariff_scales_id, date, day, cost, hour, show_type, tariff_type, spot_duration) VALUES (1, NULL, 0, 99.00, 8, 0, 0, 30)  -- 7 show_type 0: left out
INSERT INTO mp_base_costs (tariff_scales_id, date, day, cost, hour, show_type, tariff_type, spot_duration) VALUES (2, NULL, 10, 100.00, 8, 3, 1, 30) -- 8 any day 08
INSERT INTO mp_base_costs (tariff_scales_id, date, day, cost, hour, show_type, tariff_type, spot_duration) VALUES (2, NULL, 10, 150.00, 12, 3, 1, 30) -- 9 any day 12
GO
INSERT INTO mp_step_tariffing_values (tariff_scales_id, min_spot_duration, max_spot_duration, ratio) VALUES (2, 0, 15, 0.600)  -- 1
INSERT INTO mp_step_tariffing_values (tariff_scales_id, min_spot_duration, max_spot_duration, ratio) VALUES (2, 16, 30, 1.000) -- 2
INSERT INTO mp_step_tariffing_values (tariff_scales_id, min_spot_duration, max_spot_duration, ratio) VALUES (2, 31, 60, 1.800) -- 3
GO
-- mp_discount_types.id is not IDENTITY: given here (= BaseDiscountId.FreePositionDiscount).
INSERT INTO mp_discount_types (id, name, apply_method, base_discount_id) VALUES (1, 'Free position', 0, 1)  -- 1
GO
INSERT INTO mp_discount_values (tariff_scales_id, type_id, name, default_value, min_value, max_value, apply_method, apply_type, combination_type,
    default_value_f, min_value_f, max_value_f, use_in_max_discount_calculation)
    VALUES (1, 1, 'Free position', 10, 0, 50, 0, 0, 0, 10, 0, 50, 0)      -- 1
GO

-- ---------------------------------------------------------------- API users (configJson: ApiUserConfig {apiConfig: IntegrationApiConfig, allowedBlocks})
INSERT INTO ApiUsers (name, type, apiKey, details, covenanteeId, networkId, phCategoryId, configJson, deleted)
    VALUES ('MelveNor', 1, 'key-melvenor', 'mp partner', 1, 1, NULL,
    '{"apiConfig":{"daysLimit":180,"reserveIntervalLimit":24},"allowedBlocks":"AllMedia"}', 0)   -- 1
INSERT INTO ApiUsers (name, type, apiKey, details, covenanteeId, networkId, phCategoryId, configJson, deleted)
    VALUES ('JalvoLin', 2, 'key-jalvolin', 'mp reseller', 2, 1, NULL,
    '{"apiConfig":{"daysLimit":30,"reserveIntervalLimit":48,"permissions":{"createMediaPlan":["New","Agreed","Reserved"],"modifyMediaPlan":["New","Agreed","Reserved"]}},"allowedBlocks":"OnlyExplicitly"}', 0) -- 2
INSERT INTO ApiUsers (name, type, apiKey, details, covenanteeId, networkId, phCategoryId, configJson, deleted)
    VALUES ('No type', 0, 'key-none', 'type None', 3, 1, NULL, NULL, 0)    -- 3
INSERT INTO ApiUsers (name, type, apiKey, details, covenanteeId, networkId, phCategoryId, configJson, deleted)
    VALUES ('Retired', 1, 'key-deleted', 'deleted user', 4, 1, NULL, NULL, 1) -- 4
INSERT INTO ApiUsers (name, type, apiKey, details, covenanteeId, networkId, phCategoryId, configJson, deleted)
    VALUES ('MediaBox', 3, 'key-mediabox', 'rp partner', 5, 1, 4,
    '{"apiConfig":{"daysLimit":180,"reserveIntervalLimit":24},"allowedBlocks":"All"}', 0)        -- 5
INSERT INTO ApiUsers (name, type, apiKey, details, covenanteeId, networkId, phCategoryId, configJson, deleted)
    VALUES ('MediaBox 2', 3, 'key-mediabox-2', 'another rp partner', 6, 1, 5,
    '{"apiConfig":{},"allowedBlocks":"AllMedia"}', 0)                      -- 6
GO
-- Schedule grants; the grant's tariff scale prices the user's plans on that schedule.
INSERT INTO ApiUser_Schedules (apiUserId, scheduleId, tariffScaleId) VALUES (1, 1, 1) -- 1
INSERT INTO ApiUser_Schedules (apiUserId, scheduleId, tariffScaleId) VALUES (1, 2, 2) -- 2
INSERT INTO ApiUser_Schedules (apiUserId, scheduleId, tariffScaleId) VALUES (2, 1, 1) -- 3
INSERT INTO ApiUser_Schedules (apiUserId, scheduleId, tariffScaleId) VALUES (5, 1, 1) -- 4
INSERT INTO ApiUser_Schedules (apiUserId, scheduleId, tariffScaleId) VALUES (5, 2, 2) -- 5
INSERT INTO ApiUser_Schedules (apiUserId, scheduleId, tariffScaleId) VALUES (6, 1, 1) -- 6
GO
-- Categories of the MelveNor/JalvoLin users (MediaBox users use ApiUsers.phCategoryId instead).
INSERT INTO ApiUser_AttribVals (apiUserId, attribValsId) VALUES (1, 1) -- 1
INSERT INTO ApiUser_AttribVals (apiUserId, attribValsId) VALUES (1, 2) -- 2
INSERT INTO ApiUser_AttribVals (apiUserId, attribValsId) VALUES (2, 3) -- 3
GO

-- ---------------------------------------------------------------- grid of network 1 (PLAY_BLOCKS: b_time = start in the hour, dur = length, both ms;
-- type = BlockMediaType: 1 Commercials (ad block), 2 News; Flags BF_NOLATE in blk_data = fixed start time)
INSERT INTO PLAY_BLOCKS (b_time, dur, type, name) VALUES (900000, 120000, 1, 'Ads :15')           -- 1
INSERT INTO PLAY_BLOCKS (b_time, dur, type, name, blk_data) VALUES (0, 300000, 2, 'News :00', '<root><Flags>BF_NOLATE</Flags></root>') -- 2
INSERT INTO PLAY_BLOCKS (b_time, dur, type, name) VALUES (2700000, 180000, 1, 'Ads :45')         -- 3
INSERT INTO PLAY_BLOCKS (b_time, dur, type, name) VALUES (1800000, 90000, 1, 'Weekend ads :30')  -- 4
INSERT INTO PLAY_BLOCKS (b_time, dur, type, name) VALUES (1200000, 60000, 1, 'Holiday ads :20')  -- 5
GO
INSERT INTO GRIDS (name, bdate, last_changed_dt, network_id, schedule_id) VALUES ('Radio One grid', '2020-01-01 00:00:00', '2020-01-01 00:00:00', 1, NULL) -- 1 (whole network)
GO
INSERT INTO GRID_DAYS (grid_id, week_day, month_num, month_day, week) VALUES (1, 8, NULL, NULL, NULL)  -- 1 working days
INSERT INTO GRID_DAYS (grid_id, week_day, month_num, month_day, week) VALUES (1, 9, NULL, NULL, NULL)  -- 2 weekend
INSERT INTO GRID_DAYS (grid_id, week_day, month_num, month_day, week) VALUES (1, NULL, 12, 31, NULL)   -- 3 every 31 December
GO
INSERT INTO GRID_CLOCKS (name, sch_id, network_id) VALUES ('Weekday clock', NULL, 1)  -- 1: news :00, ads :15, ads :45
INSERT INTO GRID_CLOCKS (name, sch_id, network_id) VALUES ('Weekend clock', NULL, 1)  -- 2: news :00, weekend ads :30
INSERT INTO GRID_CLOCKS (name, sch_id, network_id) VALUES ('Holiday clock', NULL, 1)  -- 3: holiday ads :20
GO
INSERT INTO GRID_BLOCKS (clock_id, play_block_id) VALUES (1, 2)  -- 1
INSERT INTO GRID_BLOCKS (clock_id, play_block_id) VALUES (1, 1)  -- 2
INSERT INTO GRID_BLOCKS (clock_id, play_block_id) VALUES (1, 3)  -- 3
INSERT INTO GRID_BLOCKS (clock_id, play_block_id) VALUES (2, 2)  -- 4
INSERT INTO GRID_BLOCKS (clock_id, play_block_id) VALUES (2, 4)  -- 5
INSERT INTO GRID_BLOCKS (clock_id, play_block_id) VALUES (3, 5)  -- 6
GO
-- Every hour of each template day: ids 1-24 working days (clock 1), 25-48 weekend (clock 2), 49-72 31 December (clock 3).
INSERT INTO GRID_CLOCK_POS (day_id, clock_id, hour_num) VALUES (1, 1, 0), (1, 1, 1), (1, 1, 2), (1, 1, 3), (1, 1, 4), (1, 1, 5), (1, 1, 6), (1, 1, 7),
    (1, 1, 8), (1, 1, 9), (1, 1, 10), (1, 1, 11), (1, 1, 12), (1, 1, 13), (1, 1, 14), (1, 1, 15),
    (1, 1, 16), (1, 1, 17), (1, 1, 18), (1, 1, 19), (1, 1, 20), (1, 1, 21), (1, 1, 22), (1, 1, 23)
INSERT INTO GRID_CLOCK_POS (day_id, clock_id, hour_num) VALUES (2, 2, 0), (2, 2, 1), (2, 2, 2), (2, 2, 3), (2, 2, 4), (2, 2, 5), (2, 2, 6), (2, 2, 7),
    (2, 2, 8), (2, 2, 9), (2, 2, 10), (2, 2, 11), (2, 2, 12), (2, 2, 13), (2, 2, 14), (2, 2, 15),
    (2, 2, 16), (2, 2, 17), (2, 2, 18), (2, 2, 19), (2, 2, 20), (2, 2, 21), (2, 2, 22), (2, 2, 23)
INSERT INTO GRID_CLOCK_POS (day_id, clock_id, hour_num) VALUES (3, 3, 0), (3, 3, 1), (3, 3, 2), (3, 3, 3), (3, 3, 4), (3, 3, 5), (3, 3, 6), (3, 3, 7),
    (3, 3, 8), (3, 3, 9), (3, 3, 10), (3, 3, 11), (3, 3, 12), (3, 3, 13), (3, 3, 14), (3, 3, 15),
    (3, 3, 16), (3, 3, 17), (3, 3, 18), (3, 3, 19), (3, 3, 20), (3, 3, 21), (3, 3, 22), (3, 3, 23)
GO
-- JalvoLin (OnlyExplicitly) may see and fill only these blocks.
INSERT INTO ApiUsers_PlayBlocks (api_user_id, play_block_id) VALUES (2, 1)  -- 1 ads :15
INSERT INTO ApiUsers_PlayBlocks (api_user_id, play_block_id) VALUES (2, 4)  -- 2 weekend ads :30
GO

-- ---------------------------------------------------------------- media items (Duration ms; SmplSize = seconds * Freq; Cmd2: NULL/0 New, 8 Approved,
-- 262152 = 0x40008 Declined; Deleted or Archive != 0 hides the item)
INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, ModifyDate, Deleted, StartThis, Archive, Cmd2, Comment)
    VALUES ('Spring sale 30s', 'spring_sale.mp3', 30000, 1, 0, 0, 0, 44100, 1323000, '2024-05-01 10:00:00', 0, 0, 0, 8, NULL)        -- 1 cat 1
INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, ModifyDate, Deleted, StartThis, Archive, Cmd2, Comment)
    VALUES ('Summer sale 15s', 'summer_sale.mp3', 15000, 1, 0, 0, 0, 44100, 661500, '2024-05-01 10:05:00', 0, 0, 0, 0, NULL)          -- 2 cat 1, New
INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, ModifyDate, Deleted, StartThis, Archive, Cmd2, Comment)
    VALUES ('Morning news intro', 'news_intro.mp3', 10000, 5, 0, 0, 0, 44100, 441000, '2024-05-01 10:10:00', 0, 0, 0, 8, NULL)       -- 3 cat 2
INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, ModifyDate, Deleted, StartThis, Archive, Cmd2, Comment)
    VALUES ('Loud spot', 'loud_spot.mp3', 20000, 1, 0, 0, 0, 44100, 882000, '2024-05-01 10:15:00', 0, 0, 0, 262152, 'Too loud')      -- 4 cat 1, Declined
INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, ModifyDate, Deleted, StartThis, Archive, Cmd2, Comment)
    VALUES ('Old spot', 'old_spot.mp3', 20000, 1, 0, 0, 0, 44100, 882000, '2024-05-01 10:20:00', 0, 0, 1, 8, NULL)                   -- 5 cat 1, archived
INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, ModifyDate, Deleted, StartThis, Archive, Cmd2, Comment)
    VALUES ('Reseller promo', 'reseller_promo.mp3', 30000, 1, 0, 0, 0, 44100, 1323000, '2024-05-01 10:25:00', 0, 0, 0, 8, NULL)      -- 6 cat 3
INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, ModifyDate, Deleted, StartThis, Archive, Cmd2, Comment)
    VALUES ('Store promo A', 'store_promo_a.mp3', 30000, 1, 0, 0, 0, 44100, 1323000, '2024-05-01 10:30:00', 0, 0, 0, 8, NULL)        -- 7 cat 4
INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, ModifyDate, Deleted, StartThis, Archive, Cmd2, Comment)
    VALUES ('Store promo B', 'store_promo_b.mp3', 20000, 1, 0, 0, 0, 44100, 882000, '2024-05-01 10:35:00', 0, 0, 0, 8, NULL)         -- 8 cat 4
INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, ModifyDate, Deleted, StartThis, Archive, Cmd2, Comment)
    VALUES ('Chain 2 promo', 'chain2_promo.mp3', 15000, 1, 0, 0, 0, 44100, 661500, '2024-05-01 10:40:00', 0, 0, 0, 8, NULL)          -- 9 cat 5
INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, ModifyDate, Deleted, StartThis, Archive, Cmd2, Comment)
    VALUES ('Station jingle', 'station_jingle.mp3', 5000, 2, 0, 0, 0, 44100, 220500, '2024-05-01 10:45:00', 0, 0, 0, 8, NULL)        -- 10 cat 6
GO
INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (1, 1)   -- 1
INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (2, 1)   -- 2
INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (3, 2)   -- 3
INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (4, 1)   -- 4
INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (5, 1)   -- 5
INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (6, 3)   -- 6
INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (7, 4)   -- 7
INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (8, 4)   -- 8
INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (9, 5)   -- 9
INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (10, 6)  -- 10
GO
-- Play history (PlaySize = bytes played; a NULL PlaySize is left out of mp/PlayHistory).
INSERT INTO PH_PLAY_HISTORY (ph_id, PlayTime, PlaySize, mp_pos_id) VALUES (1, '2024-05-06 08:15:00', 480000, NULL)  -- 1 MelveNor
INSERT INTO PH_PLAY_HISTORY (ph_id, PlayTime, PlaySize, mp_pos_id) VALUES (1, '2024-05-07 12:15:00', 240000, NULL)  -- 2 MelveNor, cut short
INSERT INTO PH_PLAY_HISTORY (ph_id, PlayTime, PlaySize, mp_pos_id) VALUES (3, '2024-05-06 08:00:00', 160000, NULL)  -- 3 MelveNor
INSERT INTO PH_PLAY_HISTORY (ph_id, PlayTime, PlaySize, mp_pos_id) VALUES (6, '2024-05-06 08:45:00', 480000, NULL)  -- 4 JalvoLin
INSERT INTO PH_PLAY_HISTORY (ph_id, PlayTime, PlaySize, mp_pos_id) VALUES (7, '2024-05-06 12:15:00', 480000, NULL)  -- 5 MediaBox item
INSERT INTO PH_PLAY_HISTORY (ph_id, PlayTime, PlaySize, mp_pos_id) VALUES (2, '2024-05-08 18:15:00', NULL, NULL)    -- 6 no PlaySize
GO

-- ---------------------------------------------------------------- MediaBox players and profiles
INSERT INTO dmdb_Players (name, description, extName, extPlayerId, remoteName, ipAddress, apiUserId, scheduleId, activated, requestPeriod, playbackEnabled, scheduleLiveTime, schedulePeriodOffset)
    VALUES ('Store 1 player', 'Main Street store', 'Store #1', 'ext-001', 'store1-pc', '10.0.0.11', 5, 1, 1, 60, 1, 1, 0)       -- 1 schedule 1
INSERT INTO dmdb_Players (name, description, extName, extPlayerId, remoteName, ipAddress, apiUserId, scheduleId, activated, requestPeriod, playbackEnabled, scheduleLiveTime, schedulePeriodOffset)
    VALUES ('Store 2 player', 'Harbour Road store', 'Store #2', 'ext-002', 'store2-pc', '10.0.0.12', 5, 2, 1, 120, 1, 1, 0)     -- 2 schedule 2
INSERT INTO dmdb_Players (name, description, extName, extPlayerId, remoteName, ipAddress, apiUserId, scheduleId, activated, requestPeriod, playbackEnabled, scheduleLiveTime, schedulePeriodOffset)
    VALUES ('Warehouse player', 'not set up yet', NULL, 'ext-003', 'warehouse-pc', '10.0.0.13', 5, NULL, 0, 60, 0, 1, 0)      -- 3 no schedule, no state
INSERT INTO dmdb_Players (name, description, extName, extPlayerId, remoteName, ipAddress, apiUserId, scheduleId, activated, requestPeriod, playbackEnabled, scheduleLiveTime, schedulePeriodOffset)
    VALUES ('Chain 2 player', 'other user''s player', 'Chain #1', 'ext-101', 'chain2-pc', '10.1.0.11', 6, 1, 1, 60, 1, 1, 0)   -- 4 MediaBox 2
GO
INSERT INTO dmdb_PlayerStates (playerId, lastSync, fullLogUploadTime) VALUES (1, '2024-05-06 10:00:00', '2024-05-06 03:00:00')  -- 1
INSERT INTO dmdb_PlayerStates (playerId, lastSync, fullLogUploadTime) VALUES (2, '2024-05-06 09:30:00', NULL)                   -- 2
INSERT INTO dmdb_PlayerStates (playerId, lastSync, fullLogUploadTime) VALUES (4, '2024-05-05 18:00:00', NULL)                   -- 3
GO
-- pathToRootId: '/'-separated ancestor ids from the root, '' for a root; an address marks a shop.
INSERT INTO dmdb_PlayerProfiles (apiUserId, name, address, pathToRootId) VALUES (5, 'All stores', NULL, '')           -- 1 root
INSERT INTO dmdb_PlayerProfiles (apiUserId, name, address, pathToRootId) VALUES (5, 'North region', NULL, '1')        -- 2
INSERT INTO dmdb_PlayerProfiles (apiUserId, name, address, pathToRootId) VALUES (5, 'Main Street', '1 Main Street', '1/2') -- 3 shop
INSERT INTO dmdb_PlayerProfiles (apiUserId, name, address, pathToRootId) VALUES (5, 'South region', NULL, '1')        -- 4
INSERT INTO dmdb_PlayerProfiles (apiUserId, name, address, pathToRootId) VALUES (6, 'Chain 2 stores', NULL, '')       -- 5 MediaBox 2 root
GO
INSERT INTO dmdb_Player_PlayerProfile (playerId, playerProfileId) VALUES (1, 3)  -- 1
INSERT INTO dmdb_Player_PlayerProfile (playerId, playerProfileId) VALUES (2, 4)  -- 2
INSERT INTO dmdb_Player_PlayerProfile (playerId, playerProfileId) VALUES (4, 5)  -- 3
GO

-- ---------------------------------------------------------------- issue 15: web hooks
-- 'Hooks at start' (key-hooks-start, MelveNor, no network): the test fixture gives it a hook before the program starts,
-- so that the ServiceRestarted of the start reaches it.
INSERT INTO USERS (Login, password) VALUES ('hooks-start', 'hooks-start-pw')
GO
INSERT INTO mp_covenantees (users_id, name) SELECT id, 'Hooks at start' FROM USERS WHERE Login = 'hooks-start'
GO
INSERT INTO ApiUsers (name, type, apiKey, covenanteeId) SELECT 'Hooks at start', 1, 'key-hooks-start', id FROM mp_covenantees WHERE name = 'Hooks at start'
GO

-- ---------------------------------------------------------------- issue 12: media plans
-- 'MelveNor strict' (key-melvenor-strict, MelveNor): network 1, schedule 1 (scale 1); its changeMediaPlanStatusMap lets a
-- New plan go only to Agreed (the map's other statuses keep the default: every status).
INSERT INTO USERS (Login, password) VALUES ('melvenor-strict', 'melvenor-strict-pw')
GO
INSERT INTO mp_covenantees (users_id, name) SELECT id, 'MelveNor strict' FROM USERS WHERE Login = 'melvenor-strict'
GO
INSERT INTO ApiUsers (name, type, apiKey, details, covenanteeId, networkId, configJson, deleted)
    SELECT 'MelveNor strict', 1, 'key-melvenor-strict', 'mp partner with a status map', id, 1,
    '{"apiConfig":{"permissions":{"changeMediaPlanStatusMap":{"New":["Agreed"]}}},"allowedBlocks":"AllMedia"}', 0
    FROM mp_covenantees WHERE name = 'MelveNor strict'
GO
INSERT INTO ApiUser_Schedules (apiUserId, scheduleId, tariffScaleId) SELECT id, 1, 1 FROM ApiUsers WHERE apiKey = 'key-melvenor-strict'
GO
