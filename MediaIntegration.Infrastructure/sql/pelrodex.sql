-- Schema of the broadcast database that MediaIntegration.API reads and writes (SQL Server, T-SQL).
-- Every table and column that the code uses; id first in each table (Dapper splits joined rows on it).
-- ON DELETE CASCADE only where the code's deletes rely on it (media plans, player profiles).

CREATE TABLE components (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name nvarchar(128) NOT NULL,
    veri int NOT NULL
)
GO

CREATE TABLE USERS (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Login nvarchar(64) NOT NULL,
    password nvarchar(64) NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT IX_users UNIQUE (Login)
)
GO

CREATE TABLE NETWORKS (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name nvarchar(64) NOT NULL,
    location nvarchar(512) NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT UQ__NETWORKS__NAME UNIQUE (name)
)
GO

CREATE TABLE SCHEDULES (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name nvarchar(128) NOT NULL,
    path nvarchar(256) NOT NULL,
    skel_path nvarchar(256) NULL,
    manual_load int NULL,
    disabled int NULL,
    network_id int NULL,
    rotate_music int NULL,
    user_name nvarchar(256) NULL,
    advanced xml NULL,
    main_schedule_id int NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT IX_sch_bname UNIQUE (name),
    CONSTRAINT FK_SCHEDULES_NETWORK_ID_NETWORKS_ID FOREIGN KEY (network_id) REFERENCES NETWORKS(id)
)
GO

CREATE TABLE PLAY_BLOCKS (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    b_time int NOT NULL,
    dur int NOT NULL,
    type int NOT NULL,
    name nvarchar(128) NULL,
    blk_data ntext NULL,
    runtime_ms int NULL,
    broadcast_id int NULL,
    stamp rowversion NOT NULL
)
GO

CREATE TABLE GRIDS (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name nvarchar(128) NOT NULL,
    bdate datetime NULL,
    last_changed_dt datetime NOT NULL,
    network_id int NULL,
    schedule_id int NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_GRIDS_NETWORK_ID_NETWORKS_ID FOREIGN KEY (network_id) REFERENCES NETWORKS(id),
    CONSTRAINT FK_GRIDS_SCHEDULE_ID_SCHEDULES_ID FOREIGN KEY (schedule_id) REFERENCES SCHEDULES(id)
)
GO

CREATE TABLE GRID_DAYS (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    grid_id int NOT NULL,
    week_day int NULL,
    month_num int NULL,
    month_day int NULL,
    week int NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_GRID_DAYS_GRIDS FOREIGN KEY (grid_id) REFERENCES GRIDS(id)
)
GO

CREATE TABLE GRID_CLOCKS (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name nvarchar(128) NOT NULL,
    sch_id int NULL,
    network_id int NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_GRID_CLOCKS_SCH_ID_SCHEDULES_ID FOREIGN KEY (sch_id) REFERENCES SCHEDULES(id),
    CONSTRAINT FK_GRID_CLOCKS_NETWORK_ID_NETWORKS_ID FOREIGN KEY (network_id) REFERENCES NETWORKS(id)
)
GO

CREATE TABLE GRID_CLOCK_POS (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    day_id int NOT NULL,
    clock_id int NOT NULL,
    hour_num int NOT NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_GRID_CLOCK_POS_GRID_DAYS FOREIGN KEY (day_id) REFERENCES GRID_DAYS(id),
    CONSTRAINT FK_GRID_CLOCK_POS_GRID_CLOCKS FOREIGN KEY (clock_id) REFERENCES GRID_CLOCKS(id)
)
GO

CREATE TABLE GRID_BLOCKS (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    clock_id int NOT NULL,
    play_block_id int NOT NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_GRID_BLOCKS_GRID_CLOCKS FOREIGN KEY (clock_id) REFERENCES GRID_CLOCKS(id),
    CONSTRAINT FK_GRID_BLOCKS_PLAY_BLOCKS FOREIGN KEY (play_block_id) REFERENCES PLAY_BLOCKS(id)
)
GO

CREATE TABLE ATTRIBS (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(260) NOT NULL,
    Type int NOT NULL DEFAULT (1),
    TmStamp rowversion NOT NULL
)
GO

CREATE TABLE ATTRIB_VALS (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    attr_id int NULL,
    Name nvarchar(260) NOT NULL,
    Type int NOT NULL DEFAULT (1),
    TmStamp rowversion NOT NULL,
    CONSTRAINT FK_ATTRIB_VALS_ATTRIBS FOREIGN KEY (attr_id) REFERENCES ATTRIBS(id)
)
GO

CREATE TABLE PH (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(260) NOT NULL DEFAULT ('Noname'),
    FileName nvarchar(260) NOT NULL,
    Duration int NOT NULL,
    Type int NOT NULL DEFAULT (1),
    StartNext int NOT NULL,
    Ph_Start int NOT NULL,
    Ph_Stop int NOT NULL,
    Freq int NOT NULL,
    SmplSize int NOT NULL,
    ModifyDate datetime NOT NULL DEFAULT (getdate()),
    AddDate datetime NOT NULL DEFAULT (getdate()),
    Deleted int NOT NULL,
    StartThis int NOT NULL,
    Archive int NOT NULL,
    TmStamp rowversion NOT NULL,
    Cmd2 int NULL,
    Comment nvarchar(max) NULL
)
GO

CREATE TABLE PH_TO_ATTRVALS (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ph_id int NOT NULL,
    attrval_id int NOT NULL,
    TmStamp rowversion NOT NULL,
    CONSTRAINT FK_PH_TO_ATTRVALS_PH FOREIGN KEY (ph_id) REFERENCES PH(id),
    CONSTRAINT FK_PH_TO_ATTRVALS_ATTRIB_VALS FOREIGN KEY (attrval_id) REFERENCES ATTRIB_VALS(id)
)
GO

CREATE TABLE mp_tariff_scales (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    schedules_id int NOT NULL,
    begin_date datetime NOT NULL,
    type smallint NOT NULL,
    max_persent smallint NOT NULL,
    exchange int NOT NULL,
    network_id int NULL,
    name nvarchar(128) NULL,
    end_date datetime NULL,
    default_scale bit NOT NULL,
    max_bonus_spots nvarchar(16) NULL,
    stamp rowversion NOT NULL,
    default_payment_type_id int NULL,
    hide bit NULL DEFAULT (0),
    CONSTRAINT FK_MP_TARIF_7_NETWORK FOREIGN KEY (network_id) REFERENCES NETWORKS(id)
)
GO

CREATE TABLE mp_base_costs (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    tariff_scales_id int NOT NULL,
    date datetime NULL,
    day smallint NULL,
    cost money NOT NULL,
    hour smallint NULL,
    show_type int NOT NULL,
    tariff_type smallint NULL,
    spot_duration int NOT NULL,
    broadcast_id int NULL,
    holiday bit NULL DEFAULT (0),
    stamp rowversion NOT NULL,
    CONSTRAINT FK_MP_BASE__18_MP_TARIF FOREIGN KEY (tariff_scales_id) REFERENCES mp_tariff_scales(id)
)
GO

CREATE TABLE mp_step_tariffing_values (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    tariff_scales_id int NOT NULL,
    min_spot_duration smallint NULL,
    max_spot_duration smallint NULL,
    ratio decimal(18,3) NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_MP_STEP_TARIFFING_VALUES_14_MP_TARIFF_SCALES FOREIGN KEY (tariff_scales_id) REFERENCES mp_tariff_scales(id)
)
GO

CREATE TABLE mp_discount_types (
    id INT NOT NULL PRIMARY KEY,
    name nvarchar(100) NOT NULL,
    apply_method smallint NOT NULL,
    base_discount_id int NULL
)
GO

CREATE TABLE mp_discount_values (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    tariff_scales_id int NOT NULL,
    type_id int NULL,
    name nvarchar(100) NOT NULL DEFAULT (''),
    default_value smallint NOT NULL,
    min_value smallint NOT NULL,
    max_value smallint NOT NULL,
    apply_method smallint NOT NULL,
    apply_type smallint NULL,
    combination_type smallint NULL DEFAULT (0),
    default_value_f float NOT NULL,
    min_value_f float NOT NULL,
    max_value_f float NOT NULL,
    use_in_max_discount_calculation bit NULL,
    CONSTRAINT FK_MP_DISCO_10_MP_TARIF FOREIGN KEY (tariff_scales_id) REFERENCES mp_tariff_scales(id),
    CONSTRAINT FK_mp_discount_values_type FOREIGN KEY (type_id) REFERENCES mp_discount_types(id)
)
GO

CREATE TABLE mp_settings (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name nvarchar(1000) NOT NULL,
    value image NOT NULL,
    enabled bit NOT NULL,
    stamp rowversion NOT NULL
)
GO

CREATE TABLE mp_covenantees (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    users_id int NOT NULL,
    name nvarchar(100) NOT NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_MP_COVEN_1_USERS FOREIGN KEY (users_id) REFERENCES USERS(id)
)
GO

CREATE TABLE ApiUsers (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name nvarchar(128) NOT NULL,
    type int NOT NULL,
    apiKey nvarchar(256) NOT NULL,
    details nvarchar(1024) NULL,
    stamp rowversion NOT NULL,
    covenanteeId int NULL,
    networkId int NULL,
    phCategoryId int NULL,
    configJson nvarchar(max) NULL,
    deleted int NOT NULL DEFAULT (0),
    CONSTRAINT UQ_ApiUsers_apiKey UNIQUE (apiKey),
    CONSTRAINT FK_ApiUsers_mp_covenantees FOREIGN KEY (covenanteeId) REFERENCES mp_covenantees(id),
    CONSTRAINT FK_ApiUsers_NETWORKS FOREIGN KEY (networkId) REFERENCES NETWORKS(id),
    CONSTRAINT FK_ApiUsers_ATTRIB_VALS FOREIGN KEY (phCategoryId) REFERENCES ATTRIB_VALS(id)
)
GO

CREATE TABLE ApiUserHooks (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    apiUserId int NOT NULL,
    url nvarchar(2048) NULL,
    configJson nvarchar(max) NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_ApiUserHooks_ApiUsers FOREIGN KEY (apiUserId) REFERENCES ApiUsers(id)
)
GO

CREATE TABLE ApiUser_Schedules (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    apiUserId int NOT NULL,
    scheduleId int NOT NULL,
    tariffScaleId int NOT NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_ApiUser_Schedules_ApiUsers FOREIGN KEY (apiUserId) REFERENCES ApiUsers(id),
    CONSTRAINT FK_ApiUser_Schedules_SCHEDULES FOREIGN KEY (scheduleId) REFERENCES SCHEDULES(id),
    CONSTRAINT FK_ApiUser_Schedules_mp_tariff_scales FOREIGN KEY (tariffScaleId) REFERENCES mp_tariff_scales(id)
)
GO

CREATE TABLE ApiUser_AttribVals (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    apiUserId int NOT NULL,
    attribValsId int NOT NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_ApiUser_AttribVals_ApiUsers FOREIGN KEY (apiUserId) REFERENCES ApiUsers(id),
    CONSTRAINT FK_ApiUser_AttribVals_ATTRIB_VALS FOREIGN KEY (attribValsId) REFERENCES ATTRIB_VALS(id)
)
GO

CREATE TABLE ApiUsers_PlayBlocks (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    api_user_id int NOT NULL,
    play_block_id int NOT NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_ApiUsers_PlayBlocks_ApiUsers FOREIGN KEY (api_user_id) REFERENCES ApiUsers(id),
    CONSTRAINT FK_ApiUsers_PlayBlocks_PLAY_BLOCKS FOREIGN KEY (play_block_id) REFERENCES PLAY_BLOCKS(id)
)
GO

CREATE TABLE mp_mediaplans (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    users_id int NOT NULL,
    tariff_scales_id int NOT NULL,
    covenantees_id int NOT NULL,
    schedules_id int NOT NULL,
    name nvarchar(1024) NULL,
    begin_date datetime NOT NULL,
    end_date datetime NOT NULL,
    modify_date datetime NOT NULL,
    status int NOT NULL,
    payment_way smallint NULL,
    reserv_term int NULL,
    reserv_from datetime NULL,
    network_id int NULL,
    description nvarchar(512) NULL,
    stamp rowversion NOT NULL,
    ignoreByMediaPlaner bit NOT NULL,
    creation_date datetime NULL,
    mode int NOT NULL,
    last_position_changed_time datetime NULL,
    force_simplified_state_check_mode int NOT NULL,
    prev_status int NULL,
    CONSTRAINT FK_MP_MEDIA_3_MP_COVEN FOREIGN KEY (covenantees_id) REFERENCES mp_covenantees(id),
    CONSTRAINT FK_MP_MEDIA_4_NETWORK FOREIGN KEY (network_id) REFERENCES NETWORKS(id),
    CONSTRAINT FK_MP_MEDIA_8_MP_TARIF FOREIGN KEY (tariff_scales_id) REFERENCES mp_tariff_scales(id),
    CONSTRAINT FK_MP_MEDIA_LAST_USERS FOREIGN KEY (users_id) REFERENCES USERS(id)
)
GO

CREATE TABLE mp_mediaplan_scheds (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    mediaplan_id int NOT NULL,
    schedule_id int NOT NULL,
    CONSTRAINT FK_mp_mediaplan_scheds_mp_mediaplans FOREIGN KEY (mediaplan_id) REFERENCES mp_mediaplans(id) ON DELETE CASCADE,
    CONSTRAINT FK_mp_mediaplan_scheds_SCHEDULES FOREIGN KEY (schedule_id) REFERENCES SCHEDULES(id)
)
GO

CREATE TABLE mp_phonograms (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ph_id int NULL,
    mediaplan_id int NULL,
    covenantee_id int NULL,
    plan_number smallint NOT NULL,
    stamp rowversion NOT NULL,
    use_planned_duration bit NULL DEFAULT (0),
    type int NULL,
    plan_number_pos smallint NULL,
    parent_id int NULL,
    duration int NULL,
    CONSTRAINT FK_MP_PHONO_13_MP_MEDIA FOREIGN KEY (mediaplan_id) REFERENCES mp_mediaplans(id) ON DELETE CASCADE,
    CONSTRAINT FK_MP_PHONO_15_PH FOREIGN KEY (ph_id) REFERENCES PH(id)
)
GO

CREATE TABLE mp_positions (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    mediaplans_id int NOT NULL,
    users_id int NOT NULL,
    date datetime NOT NULL,
    block_number smallint NOT NULL,
    plan_number smallint NOT NULL,
    version int NOT NULL,
    type int NOT NULL,
    position int NOT NULL,
    placementMethod int NOT NULL,
    is_bonus bit NOT NULL DEFAULT (0),
    stamp rowversion NOT NULL,
    grid_block_id int NULL,
    block_time time NULL,
    clock_id int NULL,
    discounts_enum nvarchar(128) NULL,
    sort_position int NOT NULL,
    first bit NULL,
    CONSTRAINT FK_MP_POSIT_5_MP_MEDIA FOREIGN KEY (mediaplans_id) REFERENCES mp_mediaplans(id) ON DELETE CASCADE,
    CONSTRAINT FK_MP_POSIT_OWNER_USERS FOREIGN KEY (users_id) REFERENCES USERS(id),
    CONSTRAINT FK_mp_positions_GRID_BLOCKS FOREIGN KEY (grid_block_id) REFERENCES GRID_BLOCKS(id)
)
GO

CREATE TABLE mp_used_discounts (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    mediaplans_id int NOT NULL,
    discount_values_id int NULL,
    discount_enabled bit NOT NULL,
    manager_value_f float NOT NULL,
    apply_type int NOT NULL,
    CONSTRAINT FK_mp_used_discounts_mp_mediaplans FOREIGN KEY (mediaplans_id) REFERENCES mp_mediaplans(id) ON DELETE CASCADE,
    CONSTRAINT FK_mp_used_discounts_mp_discount_values FOREIGN KEY (discount_values_id) REFERENCES mp_discount_values(id)
)
GO

CREATE TABLE locked_objects (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    obj_name nvarchar(1024) NOT NULL,
    last_update datetime NOT NULL,
    owner_name nvarchar(256) NULL
)
GO

CREATE TABLE dmdb_Players (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name nvarchar(512) NULL,
    description nvarchar(4000) NULL,
    extName nvarchar(512) NULL,
    extPlayerId nvarchar(128) NULL,
    remoteName nvarchar(512) NULL,
    ipAddress nvarchar(128) NULL,
    apiUserId int NULL,
    scheduleId int NULL,
    activated int NULL DEFAULT (0),
    requestPeriod int NULL DEFAULT (60),
    playbackEnabled bit NOT NULL DEFAULT (0),
    scheduleLiveTime int NULL DEFAULT (1),
    schedulePeriodOffset int NULL DEFAULT (0),
    stamp rowversion NOT NULL,
    CONSTRAINT FK_dmdb_Players_ApiUsers FOREIGN KEY (apiUserId) REFERENCES ApiUsers(id),
    CONSTRAINT FK_dmdb_Players_SCHEDULES FOREIGN KEY (scheduleId) REFERENCES SCHEDULES(id)
)
GO

CREATE TABLE dmdb_PlayerStates (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    playerId int NOT NULL,
    lastSync datetime2 NULL,
    fullLogUploadTime datetime2 NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT UQ_dmdb_PlayerStates_playerId UNIQUE (playerId),
    CONSTRAINT FK_dmdb_PlayerStates_dmdb_Players FOREIGN KEY (playerId) REFERENCES dmdb_Players(id)
)
GO

CREATE TABLE dmdb_PlayerProfiles (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    apiUserId int NOT NULL,
    name nvarchar(512) NULL,
    address nvarchar(max) NULL,
    pathToRootId nvarchar(max) NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_dmdb_PlayerProfiles_ApiUsers FOREIGN KEY (apiUserId) REFERENCES ApiUsers(id)
)
GO

CREATE TABLE dmdb_Player_PlayerProfile (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    playerId int NOT NULL,
    playerProfileId int NOT NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_dmdb_Player_PlayerProfile_player FOREIGN KEY (playerId) REFERENCES dmdb_Players(id),
    CONSTRAINT FK_dmdb_Player_PlayerProfile_profile FOREIGN KEY (playerProfileId) REFERENCES dmdb_PlayerProfiles(id) ON DELETE CASCADE
)
GO

CREATE TABLE dmdb_Player_MediaPlan (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    playerId int NOT NULL,
    mediaPlanId int NOT NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_dmdb_Player_MediaPlan_player FOREIGN KEY (playerId) REFERENCES dmdb_Players(id),
    CONSTRAINT FK_dmdb_Player_MediaPlan_media FOREIGN KEY (mediaPlanId) REFERENCES mp_mediaplans(id) ON DELETE CASCADE
)
GO

CREATE TABLE dmdb_PlayerProfile_MediaPlan (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    playerProfileId int NOT NULL,
    mediaPlanId int NOT NULL,
    stamp rowversion NOT NULL,
    CONSTRAINT FK_dmdb_PlayerProfile_MediaPlan_profile FOREIGN KEY (playerProfileId) REFERENCES dmdb_PlayerProfiles(id) ON DELETE CASCADE,
    CONSTRAINT FK_dmdb_PlayerProfile_MediaPlan_media FOREIGN KEY (mediaPlanId) REFERENCES mp_mediaplans(id) ON DELETE CASCADE
)
GO

CREATE TABLE PH_PLAY_HISTORY (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ph_id int NULL,
    PlayTime datetime NOT NULL,
    PlaySize int NULL,
    mp_pos_id int NULL
)
GO

INSERT INTO components (name, veri) VALUES ('MediaIntegrationApi', 80)
INSERT INTO components (name, veri) VALUES ('MediaPlannerComponent', 620)
GO
