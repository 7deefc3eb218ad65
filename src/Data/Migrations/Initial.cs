using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WaCrm.Api.Data;

#nullable disable

namespace WaCrm.Api.Data.Migrations;

public partial class Initial : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "Accounts",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                Name = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                SessionKey = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                Enabled = table.Column<bool>(type: "boolean", nullable: false),
                Phone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                PushName = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                Color = table.Column<string>(type: "character varying(9)", maxLength: 9, nullable: false),
                DailyLimit = table.Column<int>(type: "integer", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                LastReadyAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Accounts", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "Activities",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                ContactId = table.Column<long>(type: "bigint", nullable: false),
                Kind = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                Text = table.Column<string>(type: "text", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Activities", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "ApiKeys",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                Name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                KeyHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                Revoked = table.Column<bool>(type: "boolean", nullable: false),
                LastUsedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ApiKeys", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "Broadcasts",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                Name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                Message = table.Column<string>(type: "text", nullable: false),
                DocumentId = table.Column<long>(type: "bigint", nullable: true),
                TagFilter = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                StageFilter = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                OnlyEngaged = table.Column<bool>(type: "boolean", nullable: false),
                AccountId = table.Column<long>(type: "bigint", nullable: true),
                Status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                Total = table.Column<int>(type: "integer", nullable: false),
                Sent = table.Column<int>(type: "integer", nullable: false),
                Failed = table.Column<int>(type: "integer", nullable: false),
                MinDelaySeconds = table.Column<int>(type: "integer", nullable: false),
                MaxDelaySeconds = table.Column<int>(type: "integer", nullable: false),
                BatchSize = table.Column<int>(type: "integer", nullable: false),
                BatchPauseMinutes = table.Column<int>(type: "integer", nullable: false),
                DailyCap = table.Column<int>(type: "integer", nullable: false),
                WindowStart = table.Column<string>(type: "character varying(5)", maxLength: 5, nullable: true),
                WindowEnd = table.Column<string>(type: "character varying(5)", maxLength: 5, nullable: true),
                ScheduledAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                NextSendAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                FinishedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Broadcasts", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "Contacts",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                AccountId = table.Column<long>(type: "bigint", nullable: true),
                WaId = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                Phone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                Name = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                PushName = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                Email = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                Company = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                Stage = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                DealValue = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                Tags = table.Column<List<string>>(type: "text[]", nullable: false),
                Notes = table.Column<string>(type: "text", nullable: true),
                LeadScore = table.Column<int>(type: "integer", nullable: true),
                AiSummary = table.Column<string>(type: "text", nullable: true),
                AiNextAction = table.Column<string>(type: "text", nullable: true),
                Source = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                ExternalRef = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                IsGroup = table.Column<bool>(type: "boolean", nullable: false),
                IsBusiness = table.Column<bool>(type: "boolean", nullable: false),
                OptOut = table.Column<bool>(type: "boolean", nullable: false),
                BotPaused = table.Column<bool>(type: "boolean", nullable: false),
                BotPausedUntil = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                AssignedTo = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                UnreadCount = table.Column<int>(type: "integer", nullable: false),
                LastMessageAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                LastInboundAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                LastOutboundAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                LastMessagePreview = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Contacts", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "Documents",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                Title = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                Description = table.Column<string>(type: "text", nullable: true),
                FileName = table.Column<string>(type: "character varying(260)", maxLength: 260, nullable: false),
                MimeType = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                StoredPath = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                Size = table.Column<long>(type: "bigint", nullable: false),
                Keywords = table.Column<string>(type: "text", nullable: true),
                SendCount = table.Column<int>(type: "integer", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Documents", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "Rules",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                Name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                Enabled = table.Column<bool>(type: "boolean", nullable: false),
                Priority = table.Column<int>(type: "integer", nullable: false),
                MatchType = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                Keywords = table.Column<string>(type: "text", nullable: false),
                Response = table.Column<string>(type: "text", nullable: false),
                DocumentId = table.Column<long>(type: "bigint", nullable: true),
                UseAi = table.Column<bool>(type: "boolean", nullable: false),
                AiInstruction = table.Column<string>(type: "text", nullable: true),
                CooldownMinutes = table.Column<int>(type: "integer", nullable: false),
                ReplyInGroups = table.Column<bool>(type: "boolean", nullable: false),
                SetStage = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                AddTag = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                StartSequenceId = table.Column<long>(type: "bigint", nullable: true),
                Hits = table.Column<int>(type: "integer", nullable: false),
                LastHitAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Rules", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "Sequences",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                Name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                Enabled = table.Column<bool>(type: "boolean", nullable: false),
                StopOnReply = table.Column<bool>(type: "boolean", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Sequences", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "Settings",
            columns: table => new
            {
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                Key = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                Value = table.Column<string>(type: "text", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Settings", x => new { x.TenantId, x.Key });
            });

        migrationBuilder.CreateTable(
            name: "Templates",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                Title = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                Body = table.Column<string>(type: "text", nullable: false),
                Category = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                Shortcut = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Templates", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "Tenants",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                Plan = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                Active = table.Column<bool>(type: "boolean", nullable: false),
                MaxNumbers = table.Column<int>(type: "integer", nullable: false),
                MaxDailyMessages = table.Column<int>(type: "integer", nullable: false),
                TrialEndsAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                Notes = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Tenants", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "Users",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                Email = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                Name = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                Role = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                PasswordHash = table.Column<string>(type: "text", nullable: false),
                IsSuperAdmin = table.Column<bool>(type: "boolean", nullable: false),
                Active = table.Column<bool>(type: "boolean", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Users", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "Webhooks",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                Url = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                Events = table.Column<string>(type: "text", nullable: false),
                Secret = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                Enabled = table.Column<bool>(type: "boolean", nullable: false),
                LastStatus = table.Column<int>(type: "integer", nullable: true),
                LastError = table.Column<string>(type: "text", nullable: true),
                LastAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Webhooks", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "BroadcastRecipients",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                BroadcastId = table.Column<long>(type: "bigint", nullable: false),
                ContactId = table.Column<long>(type: "bigint", nullable: false),
                Status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                SentAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                Error = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BroadcastRecipients", x => x.Id);
                table.ForeignKey(
                    name: "FK_BroadcastRecipients_Contacts_ContactId",
                    column: x => x.ContactId,
                    principalTable: "Contacts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "FollowUps",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                ContactId = table.Column<long>(type: "bigint", nullable: false),
                DueAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                Message = table.Column<string>(type: "text", nullable: false),
                DocumentId = table.Column<long>(type: "bigint", nullable: true),
                UseAi = table.Column<bool>(type: "boolean", nullable: false),
                Note = table.Column<string>(type: "text", nullable: true),
                Status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                CancelOnReply = table.Column<bool>(type: "boolean", nullable: false),
                Origin = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                SequenceId = table.Column<long>(type: "bigint", nullable: true),
                SequenceStep = table.Column<int>(type: "integer", nullable: true),
                SentAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                Error = table.Column<string>(type: "text", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_FollowUps", x => x.Id);
                table.ForeignKey(
                    name: "FK_FollowUps_Contacts_ContactId",
                    column: x => x.ContactId,
                    principalTable: "Contacts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "Messages",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TenantId = table.Column<long>(type: "bigint", nullable: false),
                WaMessageId = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                ContactId = table.Column<long>(type: "bigint", nullable: false),
                AccountId = table.Column<long>(type: "bigint", nullable: true),
                AuthorPhone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                QuotedWaId = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                FromMe = table.Column<bool>(type: "boolean", nullable: false),
                Body = table.Column<string>(type: "text", nullable: false),
                Type = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                MediaPath = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: true),
                MimeType = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                FileName = table.Column<string>(type: "character varying(260)", maxLength: 260, nullable: true),
                HasMedia = table.Column<bool>(type: "boolean", nullable: false),
                Origin = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                Status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                Ack = table.Column<int>(type: "integer", nullable: false),
                Timestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                Error = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Messages", x => x.Id);
                table.ForeignKey(
                    name: "FK_Messages_Contacts_ContactId",
                    column: x => x.ContactId,
                    principalTable: "Contacts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "SequenceSteps",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                SequenceId = table.Column<long>(type: "bigint", nullable: false),
                Order = table.Column<int>(type: "integer", nullable: false),
                DelayHours = table.Column<double>(type: "double precision", nullable: false),
                Message = table.Column<string>(type: "text", nullable: false),
                DocumentId = table.Column<long>(type: "bigint", nullable: true),
                UseAi = table.Column<bool>(type: "boolean", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SequenceSteps", x => x.Id);
                table.ForeignKey(
                    name: "FK_SequenceSteps_Sequences_SequenceId",
                    column: x => x.SequenceId,
                    principalTable: "Sequences",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateIndex(
            name: "IX_Accounts_SessionKey",
            table: "Accounts",
            column: "SessionKey",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_Accounts_TenantId",
            table: "Accounts",
            column: "TenantId");

        migrationBuilder.CreateIndex(
            name: "IX_Activities_ContactId_CreatedAt",
            table: "Activities",
            columns: new[] { "ContactId", "CreatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_Activities_TenantId",
            table: "Activities",
            column: "TenantId");

        migrationBuilder.CreateIndex(
            name: "IX_ApiKeys_KeyHash",
            table: "ApiKeys",
            column: "KeyHash",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_BroadcastRecipients_BroadcastId_Status",
            table: "BroadcastRecipients",
            columns: new[] { "BroadcastId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_BroadcastRecipients_ContactId",
            table: "BroadcastRecipients",
            column: "ContactId");

        migrationBuilder.CreateIndex(
            name: "IX_Broadcasts_TenantId",
            table: "Broadcasts",
            column: "TenantId");

        migrationBuilder.CreateIndex(
            name: "IX_Contacts_AccountId",
            table: "Contacts",
            column: "AccountId");

        migrationBuilder.CreateIndex(
            name: "IX_Contacts_TenantId_ExternalRef",
            table: "Contacts",
            columns: new[] { "TenantId", "ExternalRef" });

        migrationBuilder.CreateIndex(
            name: "IX_Contacts_TenantId_LastMessageAt",
            table: "Contacts",
            columns: new[] { "TenantId", "LastMessageAt" });

        migrationBuilder.CreateIndex(
            name: "IX_Contacts_TenantId_Phone",
            table: "Contacts",
            columns: new[] { "TenantId", "Phone" });

        migrationBuilder.CreateIndex(
            name: "IX_Contacts_TenantId_Stage",
            table: "Contacts",
            columns: new[] { "TenantId", "Stage" });

        migrationBuilder.CreateIndex(
            name: "IX_Contacts_TenantId_WaId",
            table: "Contacts",
            columns: new[] { "TenantId", "WaId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_Documents_TenantId",
            table: "Documents",
            column: "TenantId");

        migrationBuilder.CreateIndex(
            name: "IX_FollowUps_ContactId",
            table: "FollowUps",
            column: "ContactId");

        migrationBuilder.CreateIndex(
            name: "IX_FollowUps_Status_DueAt",
            table: "FollowUps",
            columns: new[] { "Status", "DueAt" });

        migrationBuilder.CreateIndex(
            name: "IX_FollowUps_TenantId",
            table: "FollowUps",
            column: "TenantId");

        migrationBuilder.CreateIndex(
            name: "IX_Messages_ContactId_Timestamp",
            table: "Messages",
            columns: new[] { "ContactId", "Timestamp" });

        migrationBuilder.CreateIndex(
            name: "IX_Messages_TenantId_Timestamp",
            table: "Messages",
            columns: new[] { "TenantId", "Timestamp" });

        migrationBuilder.CreateIndex(
            name: "IX_Messages_TenantId_WaMessageId",
            table: "Messages",
            columns: new[] { "TenantId", "WaMessageId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_Rules_TenantId",
            table: "Rules",
            column: "TenantId");

        migrationBuilder.CreateIndex(
            name: "IX_Sequences_TenantId",
            table: "Sequences",
            column: "TenantId");

        migrationBuilder.CreateIndex(
            name: "IX_SequenceSteps_SequenceId",
            table: "SequenceSteps",
            column: "SequenceId");

        migrationBuilder.CreateIndex(
            name: "IX_Templates_TenantId",
            table: "Templates",
            column: "TenantId");

        migrationBuilder.CreateIndex(
            name: "IX_Tenants_Name",
            table: "Tenants",
            column: "Name");

        migrationBuilder.CreateIndex(
            name: "IX_Users_Email",
            table: "Users",
            column: "Email",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_Users_TenantId",
            table: "Users",
            column: "TenantId");

        migrationBuilder.CreateIndex(
            name: "IX_Webhooks_TenantId",
            table: "Webhooks",
            column: "TenantId");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "Accounts");

        migrationBuilder.DropTable(
            name: "Activities");

        migrationBuilder.DropTable(
            name: "ApiKeys");

        migrationBuilder.DropTable(
            name: "BroadcastRecipients");

        migrationBuilder.DropTable(
            name: "Broadcasts");

        migrationBuilder.DropTable(
            name: "Documents");

        migrationBuilder.DropTable(
            name: "FollowUps");

        migrationBuilder.DropTable(
            name: "Messages");

        migrationBuilder.DropTable(
            name: "Rules");

        migrationBuilder.DropTable(
            name: "SequenceSteps");

        migrationBuilder.DropTable(
            name: "Settings");

        migrationBuilder.DropTable(
            name: "Templates");

        migrationBuilder.DropTable(
            name: "Tenants");

        migrationBuilder.DropTable(
            name: "Users");

        migrationBuilder.DropTable(
            name: "Webhooks");

        migrationBuilder.DropTable(
            name: "Contacts");

        migrationBuilder.DropTable(
            name: "Sequences");
    }
}
