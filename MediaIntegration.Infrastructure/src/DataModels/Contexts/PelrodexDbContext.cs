/*
 * Defines the Entity Framework Core context for a SQL Server database. The options constructor
 * supplies the provider, OnConfiguring refuses to go on without one, and OnModelCreating declares
 * the schema: keys, indexes, column types, defaults, foreign keys and delete rules. EF uses that
 * schema to translate queries on the DbSet properties and to order inserts and deletes in
 * SaveChanges. The tables form linked groups: attributes and PH records, API users and their link
 * tables, grids built from networks, schedules, days, clocks and blocks, players with profiles and
 * media plans, and mp_ tables around tariff scales. Most tables carry a rowversion stamp that is
 * also a concurrency token and has its own index.
 */
using System;
using MediaIntegration.Domain.D2Models.Enums;
using MediaIntegration.Infrastructure.DataModels.Contexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace MediaIntegration.Infrastructure.DataModels.Contexts
{
    /// <summary>
    /// A DbContext instance tracks the entities it loads and writes the changes back in
    /// SaveChanges, so one instance is meant for one unit of work and not for use by several
    /// threads at once.
    /// </summary>
    public class PelrodexDbContext : DbContext
    {
        /// <summary>
        /// No options are given here, so the builder that OnConfiguring receives is unconfigured
        /// unless something else configures it, and OnConfiguring then throws on first use.
        /// </summary>
        public PelrodexDbContext()
        {
        }

        /// <summary>
        /// Supplies the provider and connection settings; the generic options type ties the options
        /// to this context type, so options built for another context cannot be passed in by
        /// mistake.
        /// </summary>
        public PelrodexDbContext(DbContextOptions<PelrodexDbContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// By convention each DbSet maps to a table with the same name as the property. The sets
        /// are virtual, so test doubles or proxies can override them.
        /// </summary>
        public virtual DbSet<ATTRIBS> ATTRIBS { get; set; }
        public virtual DbSet<ATTRIB_VALS> ATTRIB_VALS { get; set; }
        public virtual DbSet<ApiUserHooks> ApiUserHooks { get; set; }
        public virtual DbSet<ApiUser_AttribVals> ApiUser_AttribVals { get; set; }
        public virtual DbSet<ApiUser_Schedules> ApiUser_Schedules { get; set; }
        public virtual DbSet<ApiUsers> ApiUsers { get; set; }
        public virtual DbSet<ApiUsers_PlayBlocks> ApiUsers_PlayBlocks { get; set; }
        public virtual DbSet<GRIDS> GRIDS { get; set; }
        public virtual DbSet<GRID_BLOCKS> GRID_BLOCKS { get; set; }
        public virtual DbSet<GRID_CLOCKS> GRID_CLOCKS { get; set; }
        public virtual DbSet<GRID_CLOCK_POS> GRID_CLOCK_POS { get; set; }
        public virtual DbSet<GRID_DAYS> GRID_DAYS { get; set; }
        public virtual DbSet<NETWORKS> NETWORKS { get; set; }
        public virtual DbSet<PH> PH { get; set; }
        public virtual DbSet<PH_TO_ATTRVALS> PH_TO_ATTRVALS { get; set; }
        public virtual DbSet<PLAY_BLOCKS> PLAY_BLOCKS { get; set; }
        public virtual DbSet<SCHEDULES> SCHEDULES { get; set; }
        public virtual DbSet<USERS> USERS { get; set; }
        public virtual DbSet<dmdb_PlayerProfile_MediaPlan> dmdb_PlayerProfile_MediaPlan { get; set; }
        public virtual DbSet<dmdb_PlayerProfiles> dmdb_PlayerProfiles { get; set; }
        public virtual DbSet<dmdb_PlayerStates> dmdb_PlayerStates { get; set; }
        public virtual DbSet<dmdb_Player_MediaPlan> dmdb_Player_MediaPlan { get; set; }
        public virtual DbSet<dmdb_Player_PlayerProfile> dmdb_Player_PlayerProfile { get; set; }
        public virtual DbSet<dmdb_Players> dmdb_Players { get; set; }
        public virtual DbSet<mp_base_costs> mp_base_costs { get; set; }
        public virtual DbSet<mp_covenantees> mp_covenantees { get; set; }
        public virtual DbSet<mp_discount_types> mp_discount_types { get; set; }
        public virtual DbSet<mp_discount_values> mp_discount_values { get; set; }
        public virtual DbSet<mp_mediaplans> mp_mediaplans { get; set; }
        public virtual DbSet<mp_phonograms> mp_phonograms { get; set; }
        public virtual DbSet<mp_positions> mp_positions { get; set; }
        public virtual DbSet<mp_settings> mp_settings { get; set; }
        public virtual DbSet<mp_step_tariffing_values> mp_step_tariffing_values { get; set; }
        public virtual DbSet<mp_tariff_scales> mp_tariff_scales { get; set; }

        /// <summary>
        /// EF calls this while the context is first initialized, after the constructor options are
        /// applied; IsConfigured is true once a provider has been set through those options.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!optionsBuilder.IsConfigured)
            {
                // Stops initialization before any query or save can run without a database
                // provider.
                throw new Exception();
            }
        }

        /// <summary>
        /// EF builds the model once per context type and caches it, so this runs on the first use
        /// of the type rather than for each instance. Index, constraint and key names only affect
        /// the database schema, not how EF joins or tracks entities.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<ATTRIBS>(entity =>
            {
                // A non-unique index on id named "id"; HasName sets the index name the database
                // sees.
                entity.HasIndex(e => e.id)
                    .HasName("id");

                // Maps Name to a NOT NULL string column of at most 260 characters. EF does not
                // check the length before saving, so a longer value makes SQL Server reject the
                // statement.
                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(260);

                // EF treats TmStamp as a database-generated rowversion. It is never sent on insert
                // or update, it is read back after each save, and its original value is added to
                // the WHERE clause of UPDATE and DELETE. If another writer changed the row first,
                // no row matches and SaveChanges throws DbUpdateConcurrencyException. The stamp
                // and TmStamp properties below follow the same pattern.
                entity.Property(e => e.TmStamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();
                // When Type holds the CLR default on insert (0 for a non-nullable int), EF leaves
                // the column out of the INSERT and SQL Server fills in 1. This means an explicit 0
                // cannot be inserted through EF.
                entity.Property(e => e.Type).HasDefaultValueSql("((1))");
            });

            modelBuilder.Entity<ATTRIB_VALS>(entity =>
            {
                entity.HasIndex(e => e.id)
                    .HasName("id");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(260);

                entity.Property(e => e.TmStamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();
                entity.Property(e => e.Type).HasDefaultValueSql("((1))");

                // Each ATTRIB_VALS row points to one ATTRIBS row through attr_id, and
                // ATTRIBS.ATTRIB_VALS collects them. With no OnDelete call, the delete rule
                // follows EF convention from whether attr_id is nullable.
                entity.HasOne(d => d.ATTRIBS)
                    .WithMany(p => p.ATTRIB_VALS)
                    .HasForeignKey(d => d.attr_id)
                    .HasConstraintName("FK__ATTRIB_VA__attr___2A164134");
            });

            modelBuilder.Entity<ApiUserHooks>(entity =>
            {
                // rowversion values increase on every write in the database, so this index lets
                // queries that filter or sort by stamp, such as finding rows changed since a known
                // value, avoid a scan.
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_ApiUserHooks_timestamp");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                // url is capped at 2048 characters and is optional, since it is not marked
                // IsRequired.
                entity.Property(e => e.url).HasMaxLength(2048);

                // Hooks belong to an API user through apiUserId; ApiUsers.ApiUserHooks is the
                // inverse collection.
                entity.HasOne(d => d.apiUser)
                    .WithMany(p => p.ApiUserHooks)
                    .HasForeignKey(d => d.apiUserId)
                    .HasConstraintName("FK__ApiUserHo__apiUs__22CA2527");
            });

            // Acts as a link table between ApiUsers and ATTRIB_VALS: each row holds one apiUserId
            // and one attribValsId, so a user can hold many attribute values and a value can
            // belong to many users.
            modelBuilder.Entity<ApiUser_AttribVals>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_ApiUser_AttribVals_timestamp");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.HasOne(d => d.apiUser)
                    .WithMany(p => p.ApiUser_AttribVals)
                    .HasForeignKey(d => d.apiUserId)
                    .HasConstraintName("FK__ApiUser_A__apiUs__3118447E");

                entity.HasOne(d => d.attribVals)
                    .WithMany(p => p.ApiUser_AttribVals)
                    .HasForeignKey(d => d.attribValsId)
                    .HasConstraintName("FK__ApiUser_A__attri__320C68B7");
            });

            // Links an API user to a schedule together with a tariff scale, so one row ties three
            // tables at once. Deleting any of the three principals follows the EF convention for
            // that foreign key.
            modelBuilder.Entity<ApiUser_Schedules>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_ApiUser_Schedules_timestamp");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.HasOne(d => d.apiUser)
                    .WithMany(p => p.ApiUser_Schedules)
                    .HasForeignKey(d => d.apiUserId)
                    .HasConstraintName("FK__ApiUser_S__apiUs__25A691D2");

                entity.HasOne(d => d.schedule)
                    .WithMany(p => p.ApiUser_Schedules)
                    .HasForeignKey(d => d.scheduleId)
                    .HasConstraintName("FK__ApiUser_S__sched__269AB60B");

                // The third reference points to mp_tariff_scales, whose ApiUser_Schedules
                // collection lists the links that use a given scale.
                entity.HasOne(d => d.tariffScale)
                    .WithMany(p => p.ApiUser_Schedules)
                    .HasForeignKey(d => d.tariffScaleId)
                    .HasConstraintName("FK__ApiUser_S__tarif__278EDA44");
            });

            modelBuilder.Entity<ApiUsers>(entity =>
            {
                // Unique index on apiKey: a second user with the same key makes SaveChanges fail
                // with a DbUpdateException, and lookups by key can use the index.
                entity.HasIndex(e => e.apiKey)
                    .HasName("UQ__ApiUsers__6AF17453BB268A70")
                    .IsUnique();

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_ApiUsers_timestamp");

                // apiKey must be present and at most 256 characters; as a unique column it
                // identifies one ApiUsers row.
                entity.Property(e => e.apiKey)
                    .IsRequired()
                    .HasMaxLength(256);

                entity.Property(e => e.details).HasMaxLength(1024);

                entity.Property(e => e.name)
                    .IsRequired()
                    .HasMaxLength(128);

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();
            });

            // Link table between ApiUsers and PLAY_BLOCKS through api_user_id and play_block_id,
            // so each pair is one row.
            modelBuilder.Entity<ApiUsers_PlayBlocks>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_ApiUsers_PlayBlock_timestamp");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.HasOne(d => d.ApiUsers)
                    .WithMany(p => p.ApiUsers_PlayBlocks)
                    .HasForeignKey(d => d.api_user_id)
                    .HasConstraintName("FK__ApiUsers___api_u__2A6B46EF");

                entity.HasOne(d => d.PLAY_BLOCKS)
                    .WithMany(p => p.ApiUsers_PlayBlocks)
                    .HasForeignKey(d => d.play_block_id)
                    .HasConstraintName("FK__ApiUsers___play___2B5F6B28");
            });

            modelBuilder.Entity<GRIDS>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_GRIDS_timestamp");

                // "datetime" holds values from 1753 onward with about 3 ms precision;
                // DateTime.MinValue cannot be saved, and a time such as 12:00:00.001 is stored as
                // 12:00:00.000.
                entity.Property(e => e.bdate).HasColumnType("datetime");

                entity.Property(e => e.last_changed_dt).HasColumnType("datetime");

                entity.Property(e => e.name)
                    .IsRequired()
                    .HasMaxLength(128);

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                // Cascade: deleting a NETWORKS row deletes its GRIDS rows, both in the database
                // and among entities the context already tracks.
                entity.HasOne(d => d.network_)
                    .WithMany(p => p.GRIDS)
                    .HasForeignKey(d => d.network_id)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasConstraintName("FK_GRIDS_NETWORK_ID_NETWORKS_ID");

                // SetNull: deleting a schedule keeps its grids but clears their schedule_id, which
                // therefore has to be nullable.
                entity.HasOne(d => d.schedule_)
                    .WithMany(p => p.GRIDS)
                    .HasForeignKey(d => d.schedule_id)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasConstraintName("FK_GRIDS_SCHEDULE_ID_SCHEDULES_ID");
            });

            // GRID_BLOCKS joins a clock to a play block; mp_positions also points here through
            // grid_block_id, with SetNull on delete.
            modelBuilder.Entity<GRID_BLOCKS>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_GRID_BLOCKS_timestamp");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.HasOne(d => d.clock_)
                    .WithMany(p => p.GRID_BLOCKS)
                    .HasForeignKey(d => d.clock_id)
                    .HasConstraintName("FK__GRID_BLOC__clock__00DF2177");

                entity.HasOne(d => d.play_block_)
                    .WithMany(p => p.GRID_BLOCKS)
                    .HasForeignKey(d => d.play_block_id)
                    .HasConstraintName("FK__GRID_BLOC__play___01D345B0");
            });

            modelBuilder.Entity<GRID_CLOCKS>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_GRID_CLOCKS_timestamp");

                entity.Property(e => e.name)
                    .IsRequired()
                    .HasMaxLength(128);

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                // Both references of a clock are SetNull, so deleting its network or its schedule
                // leaves the clock in place with the matching id cleared.
                entity.HasOne(d => d.network_)
                    .WithMany(p => p.GRID_CLOCKS)
                    .HasForeignKey(d => d.network_id)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasConstraintName("FK_GRID_CLOCKS_NETWORK_ID_NETWORKS_ID");

                entity.HasOne(d => d.sch_)
                    .WithMany(p => p.GRID_CLOCKS)
                    .HasForeignKey(d => d.sch_id)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasConstraintName("FK_GRID_CLOCKS_SCH_ID_SCHEDULES_ID");
            });

            // Places a clock on a grid day: each row carries one clock_id and one day_id, so a day
            // can hold many clocks and a clock can appear on many days.
            modelBuilder.Entity<GRID_CLOCK_POS>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_GRID_CLOCK_POS_timestamp");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.HasOne(d => d.clock_)
                    .WithMany(p => p.GRID_CLOCK_POS)
                    .HasForeignKey(d => d.clock_id)
                    .HasConstraintName("FK__GRID_CLOC__clock__7C1A6C5A");

                entity.HasOne(d => d.day_)
                    .WithMany(p => p.GRID_CLOCK_POS)
                    .HasForeignKey(d => d.day_id)
                    .HasConstraintName("FK__GRID_CLOC__day_i__7B264821");
            });

            modelBuilder.Entity<GRID_DAYS>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_GRID_DAYS_timestamp");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                // Days belong to a grid through grid_id. Together with the GRIDS block, this gives
                // the chain network to grid to day to clock position.
                entity.HasOne(d => d.grid_)
                    .WithMany(p => p.GRID_DAYS)
                    .HasForeignKey(d => d.grid_id)
                    .HasConstraintName("FK__GRID_DAYS__grid___756D6ECB");
            });

            modelBuilder.Entity<NETWORKS>(entity =>
            {
                // Network names are unique and limited to 64 characters, so saving two networks
                // with the same name fails.
                entity.HasIndex(e => e.name)
                    .HasName("UQ__NETWORKS__NAME")
                    .IsUnique();

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_NETWORKS_timestamp");

                // location is optional and capped at 512 characters.
                entity.Property(e => e.location).HasMaxLength(512);

                entity.Property(e => e.name)
                    .IsRequired()
                    .HasMaxLength(64);

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();
            });

            modelBuilder.Entity<PH>(entity =>
            {
                entity.HasIndex(e => e.TmStamp)
                    .HasName("IX_PH_timestamp");

                entity.HasIndex(e => e.id)
                    .HasName("id");

                entity.Property(e => e.FileName)
                    .IsRequired()
                    .HasMaxLength(260);

                // ModifyDate defaults to the server time from getdate() when it is inserted with
                // its CLR default; later updates do not refresh it through this default.
                entity.Property(e => e.ModifyDate)
                    .HasColumnType("datetime")
                    .HasDefaultValueSql("(getdate())");

                // Name is required but has a database default, so a Name left null on insert is
                // omitted from the INSERT and the row gets 'Noname'.
                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(260)
                    .HasDefaultValueSql("('Noname')");

                entity.Property(e => e.TmStamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.Property(e => e.Type).HasDefaultValueSql("((1))");
            });

            modelBuilder.Entity<PH_TO_ATTRVALS>(entity =>
            {
                // Separate single-column indexes on attrval_id, id and ph_id let lookups from
                // either side of this PH-to-attribute-value link use an index.
                entity.HasIndex(e => e.attrval_id)
                    .HasName("attrval_id");

                entity.HasIndex(e => e.id)
                    .HasName("id");

                entity.HasIndex(e => e.ph_id)
                    .HasName("ph_id");

                entity.Property(e => e.TmStamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                // Each link row points to one ATTRIB_VALS row and one PH row, which makes a
                // many-to-many between PH records and attribute values.
                entity.HasOne(d => d.ATTRIB_VALS)
                    .WithMany(p => p.PH_TO_ATTRVALS)
                    .HasForeignKey(d => d.attrval_id)
                    .HasConstraintName("FK__PH_TO_ATT__attrv__2FCF1A8A");

                entity.HasOne(d => d.PH)
                    .WithMany(p => p.PH_TO_ATTRVALS)
                    .HasForeignKey(d => d.ph_id)
                    .HasConstraintName("FK__PH_TO_ATT__ph_id__30C33EC3");
            });

            modelBuilder.Entity<PLAY_BLOCKS>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_PLAY_BLOCKS_timestamp");

                // blk_data is an "ntext" column with no length limit; it is the only unbounded
                // text column among the PLAY_BLOCKS properties.
                entity.Property(e => e.blk_data).HasColumnType("ntext");

                entity.Property(e => e.name).HasMaxLength(128);

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();
            });

            modelBuilder.Entity<SCHEDULES>(entity =>
            {
                // Schedule names are unique across the table, so renaming a schedule to an
                // existing name fails on save.
                entity.HasIndex(e => e.name)
                    .HasName("IX_sch_bname")
                    .IsUnique();

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_SCHEDULES_timestamp");

                // An "xml" column: SQL Server checks that the stored text is well-formed XML and
                // rejects the write otherwise.
                entity.Property(e => e.advanced).HasColumnType("xml");

                entity.Property(e => e.name)
                    .IsRequired()
                    .HasMaxLength(128);

                // path is required and limited to 256 characters; skel_path has the same limit but
                // may be null.
                entity.Property(e => e.path)
                    .IsRequired()
                    .HasMaxLength(256);

                entity.Property(e => e.skel_path).HasMaxLength(256);

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.Property(e => e.user_name).HasMaxLength(256);

                // Deleting a network keeps its schedules but clears their network_id.
                entity.HasOne(d => d.network_)
                    .WithMany(p => p.SCHEDULES)
                    .HasForeignKey(d => d.network_id)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasConstraintName("FK_SCHEDULES_NETWORK_ID_NETWORKS_ID");
            });

            modelBuilder.Entity<USERS>(entity =>
            {
                // Login must be unique and non-null, with at most 64 characters; password is
                // optional with the same 64-character limit.
                entity.HasIndex(e => e.Login)
                    .HasName("IX_users")
                    .IsUnique();

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_USERS_timestamp");

                entity.Property(e => e.Login)
                    .IsRequired()
                    .HasMaxLength(64);

                entity.Property(e => e.password).HasMaxLength(64);

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();
            });

            // Link table pairing a player profile with a media plan, one row per pair through
            // playerProfileId and mediaPlanId.
            modelBuilder.Entity<dmdb_PlayerProfile_MediaPlan>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_dmdb_PlayerProfile_MediaPlan_timestamp");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.HasOne(d => d.mediaPlan)
                    .WithMany(p => p.dmdb_PlayerProfile_MediaPlan)
                    .HasForeignKey(d => d.mediaPlanId)
                    .HasConstraintName("FK__dmdb_Play__media__4CC05EF3");

                entity.HasOne(d => d.playerProfile)
                    .WithMany(p => p.dmdb_PlayerProfile_MediaPlan)
                    .HasForeignKey(d => d.playerProfileId)
                    .HasConstraintName("FK__dmdb_Play__playe__4BCC3ABA");
            });

            modelBuilder.Entity<dmdb_PlayerProfiles>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_dmdb_PlayerProfiles_timestamp");

                // Profiles are optional to name, up to 512 characters, and belong to an API user
                // through apiUserId.
                entity.Property(e => e.name).HasMaxLength(512);

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.HasOne(d => d.apiUser)
                    .WithMany(p => p.dmdb_PlayerProfiles)
                    .HasForeignKey(d => d.apiUserId)
                    .HasConstraintName("FK__dmdb_Play__apiUs__414EAC47");
            });

            modelBuilder.Entity<dmdb_PlayerStates>(entity =>
            {
                // The unique index on playerId enforces at most one state row per player, which
                // backs the one-to-one relation configured below.
                entity.HasIndex(e => e.playerId)
                    .HasName("UQ__dmdb_Pla__2CDA01F0AE2312D4")
                    .IsUnique();

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_dmdb_PlayerStates_timestamp");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                // HasForeignKey<dmdb_PlayerStates> makes the state the dependent side, so playerId
                // lives on dmdb_PlayerStates and dmdb_Players.dmdb_PlayerStates is a single
                // navigation, not a collection.
                entity.HasOne(d => d.player)
                    .WithOne(p => p.dmdb_PlayerStates)
                    .HasForeignKey<dmdb_PlayerStates>(d => d.playerId)
                    .HasConstraintName("FK__dmdb_Play__playe__3E723F9C");
            });

            // Link table assigning media plans directly to players, separate from the
            // profile-based link above.
            modelBuilder.Entity<dmdb_Player_MediaPlan>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_dmdb_Player_MediaPlan_timestamp");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.HasOne(d => d.mediaPlan)
                    .WithMany(p => p.dmdb_Player_MediaPlan)
                    .HasForeignKey(d => d.mediaPlanId)
                    .HasConstraintName("FK__dmdb_Play__media__48EFCE0F");

                entity.HasOne(d => d.player)
                    .WithMany(p => p.dmdb_Player_MediaPlan)
                    .HasForeignKey(d => d.playerId)
                    .HasConstraintName("FK__dmdb_Play__playe__47FBA9D6");
            });

            // Link table placing players into profiles, so a player can join many profiles and a
            // profile can hold many players.
            modelBuilder.Entity<dmdb_Player_PlayerProfile>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_dmdb_Player_PlayerProfile_timestamp");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.HasOne(d => d.player)
                    .WithMany(p => p.dmdb_Player_PlayerProfile)
                    .HasForeignKey(d => d.playerId)
                    .HasConstraintName("FK__dmdb_Play__playe__442B18F2");

                entity.HasOne(d => d.playerProfile)
                    .WithMany(p => p.dmdb_Player_PlayerProfile)
                    .HasForeignKey(d => d.playerProfileId)
                    .HasConstraintName("FK__dmdb_Play__playe__451F3D2B");
            });

            modelBuilder.Entity<dmdb_Players>(entity =>
            {
                entity.HasIndex(e => e.stamp)
                    .HasName("IX_dmdb_Players_timestamp");

                // activated and playbackEnabled default to 0 in the database when they are
                // inserted with their CLR default.
                entity.Property(e => e.activated).HasDefaultValueSql("((0))");

                entity.Property(e => e.description).HasMaxLength(4000);

                entity.Property(e => e.extName).HasMaxLength(512);

                entity.Property(e => e.extPlayerId).HasMaxLength(128);

                entity.Property(e => e.name).HasMaxLength(512);

                entity.Property(e => e.playbackEnabled).HasDefaultValueSql("((0))");

                // requestPeriod defaults to 60: a new player saved with requestPeriod left at 0,
                // or null if the property is nullable, gets 60, and the same rule gives
                // scheduleLiveTime 1 and schedulePeriodOffset 0.
                entity.Property(e => e.requestPeriod).HasDefaultValueSql("((60))");

                entity.Property(e => e.scheduleLiveTime).HasDefaultValueSql("((1))");

                entity.Property(e => e.schedulePeriodOffset).HasDefaultValueSql("((0))");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.HasOne(d => d.apiUser)
                    .WithMany(p => p.dmdb_Players)
                    .HasForeignKey(d => d.apiUserId)
                    .HasConstraintName("FK__dmdb_Play__apiUs__34E8D562");

                // Cascade: deleting a schedule deletes every player assigned to it.
                entity.HasOne(d => d.schedule)
                    .WithMany(p => p.dmdb_Players)
                    .HasForeignKey(d => d.scheduleId)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasConstraintName("FK__dmdb_Play__sched__35DCF99B");
            });

            modelBuilder.Entity<mp_base_costs>(entity =>
            {
                // mp_ tables name their primary key explicitly and make it nonclustered, a SQL
                // Server-specific setting that leaves the table without a clustered primary key
                // index.
                entity.HasKey(e => e.id)
                    .HasName("PK_MP_BASE_COSTS")
                    .IsClustered(false);

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_mp_base_costs_timestamp");

                entity.HasIndex(e => e.tariff_scales_id)
                    .HasName("x18_FK");

                // "money" keeps four decimal places, so 10.12345 is stored as 10.1235.
                entity.Property(e => e.cost).HasColumnType("money");

                entity.Property(e => e.date).HasColumnType("datetime");

                // holiday defaults to 0 when inserted with its CLR default.
                entity.Property(e => e.holiday).HasDefaultValueSql("((0))");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.HasOne(d => d.tariff_scales_)
                    .WithMany(p => p.mp_base_costs)
                    .HasForeignKey(d => d.tariff_scales_id)
                    .HasConstraintName("FK_MP_BASE__18_MP_TARIF");
            });

            modelBuilder.Entity<mp_covenantees>(entity =>
            {
                entity.HasKey(e => e.id)
                    .HasName("PK_MP_COVENANTEES")
                    .IsClustered(false);

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_mp_covenantees_timestamp");

                entity.HasIndex(e => e.users_id)
                    .HasName("x1_FK");

                entity.Property(e => e.name)
                    .IsRequired()
                    .HasMaxLength(100);

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                // ClientSetNull: when a user is deleted, EF clears users_id only on covenantees it
                // is tracking; the database constraint itself does not null or delete rows, so
                // untracked references make the delete fail.
                entity.HasOne(d => d.USERS)
                    .WithMany(p => p.mp_covenantees)
                    .HasForeignKey(d => d.users_id)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_MP_COVEN_1_USERS");
            });

            // Discount types have no stamp, so updates are not checked for concurrent changes.
            modelBuilder.Entity<mp_discount_types>(entity =>
            {
                entity.HasKey(e => e.id)
                    .HasName("PK_MP_DISCUONT_TYPES")
                    .IsClustered(false);

                // ValueGeneratedNever means the database does not assign ids here: the caller must
                // set a unique id before saving, and two new rows with the same id fail on the
                // primary key.
                entity.Property(e => e.id).ValueGeneratedNever();

                entity.Property(e => e.name)
                    .IsRequired()
                    .HasMaxLength(100);
            });

            // Like the discount types, discount values have no rowversion, so the last update to a
            // row wins.
            modelBuilder.Entity<mp_discount_values>(entity =>
            {
                entity.HasKey(e => e.id)
                    .HasName("PK_MP_DISCOUNT_VALUES")
                    .IsClustered(false);

                entity.HasIndex(e => e.tariff_scales_id)
                    .HasName("x10_FK");

                entity.HasIndex(e => e.type_id)
                    .HasName("FK_MP_DISCOUNT_VALUES_VS_MP_TYPE_ID");

                entity.Property(e => e.combination_type).HasDefaultValueSql("((0))");

                // name is required with a database default used when it is inserted as null.
                entity.Property(e => e.name)
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasDefaultValueSql("('')");

                entity.HasOne(d => d.tariff_scales_)
                    .WithMany(p => p.mp_discount_values)
                    .HasForeignKey(d => d.tariff_scales_id)
                    .HasConstraintName("FK_MP_DISCO_10_MP_TARIF");

                // Each discount value references a tariff scale and a discount type; the index
                // named after the type key covers type_id lookups.
                entity.HasOne(d => d.type_)
                    .WithMany(p => p.mp_discount_values)
                    .HasForeignKey(d => d.type_id)
                    .HasConstraintName("FK__mp_discou__type___54CB950F");
            });

            modelBuilder.Entity<mp_mediaplans>(entity =>
            {
                entity.HasKey(e => e.id)
                    .HasName("PK_MP_MEDIAPLANS")
                    .IsClustered(false);

                // Indexes cover the covenantee, schedule, tariff-scale and user keys and the
                // stamp. network_id has no explicit index in this block.
                entity.HasIndex(e => e.covenantees_id)
                    .HasName("x3_FK");

                entity.HasIndex(e => e.schedules_id)
                    .HasName("x4_FK");

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_mp_mediaplans_timestamp");

                entity.HasIndex(e => e.tariff_scales_id)
                    .HasName("x8_FK");

                entity.HasIndex(e => e.users_id)
                    .HasName("last_user_FK");

                entity.Property(e => e.begin_date).HasColumnType("datetime");

                entity.Property(e => e.creation_date).HasColumnType("datetime");

                entity.Property(e => e.description).HasMaxLength(512);

                entity.Property(e => e.end_date).HasColumnType("datetime");

                entity.Property(e => e.last_position_changed_time).HasColumnType("datetime");

                entity.Property(e => e.modify_date).HasColumnType("datetime");

                // name allows up to 1024 characters, and description up to 512.
                entity.Property(e => e.name).HasMaxLength(1024);

                entity.Property(e => e.reserv_from).HasColumnType("datetime");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                entity.HasOne(d => d.mp_covenantees)
                    .WithMany(p => p.mp_mediaplans)
                    .HasForeignKey(d => d.covenantees_id)
                    .HasConstraintName("FK_MP_MEDIA_3_MP_COVEN");

                // Deleting a network keeps its media plans but clears network_id.
                entity.HasOne(d => d.NETWORKS)
                    .WithMany(p => p.mp_mediaplans)
                    .HasForeignKey(d => d.network_id)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasConstraintName("FK_MP_MEDIA_4_NETWORK");

                // Tariff-scale and user references use ClientSetNull, so EF nulls the key only on
                // tracked media plans, and the database blocks deleting a scale or user still
                // referenced by untracked plans.
                entity.HasOne(d => d.mp_tariff_scales)
                    .WithMany(p => p.mp_mediaplans)
                    .HasForeignKey(d => d.tariff_scales_id)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_MP_MEDIA_8_MP_TARIF");

                entity.HasOne(d => d.USERS)
                    .WithMany(p => p.mp_mediaplans)
                    .HasForeignKey(d => d.users_id)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_MP_MEDIA_LAST_USERS");
            });

            modelBuilder.Entity<mp_phonograms>(entity =>
            {
                entity.HasKey(e => e.id)
                    .HasName("PK_MP_PHONOGRAMS")
                    .IsClustered(false);

                entity.HasIndex(e => e.mediaplan_id)
                    .HasName("x13_FK");

                entity.HasIndex(e => e.ph_id)
                    .HasName("x15_FK");

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_mp_phonograms_timestamp");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                // use_planned_duration defaults to 0 in the database when inserted with its CLR
                // default.
                entity.Property(e => e.use_planned_duration).HasDefaultValueSql("((0))");

                // Cascade: deleting a media plan deletes its phonogram rows, which link the plan
                // to PH records through ph_id.
                entity.HasOne(d => d.mp_mediaplans)
                    .WithMany(p => p.mp_phonograms)
                    .HasForeignKey(d => d.mediaplan_id)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasConstraintName("FK_MP_PHONO_13_MP_MEDIA");

                entity.HasOne(d => d.ph_)
                    .WithMany(p => p.mp_phonograms)
                    .HasForeignKey(d => d.ph_id)
                    .HasConstraintName("FK_MP_PHONO_15_PH");
            });

            modelBuilder.Entity<mp_positions>(entity =>
            {
                entity.HasKey(e => e.id)
                    .HasName("PK_MP_POSITIONS")
                    .IsClustered(false);

                // Indexes without HasName get EF's conventional names, built from the table and
                // column names.
                entity.HasIndex(e => e.block_number);

                entity.HasIndex(e => e.date);

                entity.HasIndex(e => e.mediaplans_id)
                    .HasName("x5_FK");

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_mp_positions_timestamp");

                entity.HasIndex(e => e.users_id)
                    .HasName("owner_FK");

                entity.Property(e => e.date).HasColumnType("datetime");

                entity.Property(e => e.discounts_enum).HasMaxLength(128);

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                // Deleting a grid block keeps the positions placed in it and clears their
                // grid_block_id.
                entity.HasOne(d => d.GRID_BLOCKS)
                    .WithMany(p => p.mp_positions)
                    .HasForeignKey(d => d.grid_block_id)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasConstraintName("FK_mp_positions_GRID_BLOCKS");

                // Positions belong to a media plan through mediaplans_id, and users_id below marks
                // the owning user with ClientSetNull.
                entity.HasOne(d => d.mp_mediaplans)
                    .WithMany(p => p.mp_positions)
                    .HasForeignKey(d => d.mediaplans_id)
                    .HasConstraintName("FK_MP_POSIT_5_MP_MEDIA");

                entity.HasOne(d => d.USERS)
                    .WithMany(p => p.mp_positions)
                    .HasForeignKey(d => d.users_id)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_MP_POSIT_OWNER_USERS");
            });

            modelBuilder.Entity<mp_settings>(entity =>
            {
                entity.HasKey(e => e.id)
                    .HasName("PK_MP_SETTINGS_EXT")
                    .IsClustered(false);

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_mp_settings_timestamp");

                entity.Property(e => e.name)
                    .IsRequired()
                    .HasMaxLength(1000);

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                // value is a required "image" column, which stores binary data of up to 2 GB; name
                // is a required string of up to 1000 characters.
                entity.Property(e => e.value)
                    .IsRequired()
                    .HasColumnType("image");
            });

            modelBuilder.Entity<mp_step_tariffing_values>(entity =>
            {
                entity.HasKey(e => e.id)
                    .HasName("PK_MP_STEP_TARIFFING_VALUES")
                    .IsClustered(false);

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_mp_step_tariffing_values_timestamp");

                // ratio is stored as decimal(18, 3), so extra fractional digits are rounded on
                // save, for example 1.2345 becomes 1.235.
                entity.Property(e => e.ratio).HasColumnType("decimal(18, 3)");

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                // Step values belong to a tariff scale; base costs and discount values hang off
                // the same scale.
                entity.HasOne(d => d.tariff_scales_)
                    .WithMany(p => p.mp_step_tariffing_values)
                    .HasForeignKey(d => d.tariff_scales_id)
                    .HasConstraintName("FK_MP_STEP_TARIFFING_VALUES_14_MP_TARIFF_SCALES");
            });

            // Tariff scales are the hub of the pricing tables: base costs, discount values, step
            // values, media plans and API user schedules all reference them.
            modelBuilder.Entity<mp_tariff_scales>(entity =>
            {
                entity.HasKey(e => e.id)
                    .HasName("PK_MP_TARIFF_SCALES")
                    .IsClustered(false);

                entity.HasIndex(e => e.schedules_id)
                    .HasName("x7_FK");

                entity.HasIndex(e => e.stamp)
                    .HasName("IX_mp_tariff_scales_timestamp");

                entity.Property(e => e.begin_date).HasColumnType("datetime");

                entity.Property(e => e.end_date).HasColumnType("datetime");

                // hide defaults to 0 when inserted with its CLR default; max_bonus_spots is
                // limited to 16 characters and name to 128.
                entity.Property(e => e.hide).HasDefaultValueSql("((0))");

                entity.Property(e => e.max_bonus_spots).HasMaxLength(16);

                entity.Property(e => e.name).HasMaxLength(128);

                entity.Property(e => e.stamp)
                    .IsRequired()
                    .IsRowVersion()
                    .IsConcurrencyToken();

                // Deleting a network keeps its tariff scales but clears their network_id.
                entity.HasOne(d => d.network_)
                    .WithMany(p => p.mp_tariff_scales)
                    .HasForeignKey(d => d.network_id)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasConstraintName("FK_MP_TARIF_7_NETWORK");
            });
        }
    }
}
