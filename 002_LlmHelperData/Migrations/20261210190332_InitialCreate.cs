/*
 * Builds the SQLite schema for the data layer. Tables are created with each principal before its
 * dependents: context packs and tags first, then queries, then the query-tag links and responses.
 * After the tables come the indexes. Down drops the tables again with dependents first, so no
 * foreign key is left pointing at a table that is already gone.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace LlmHelper.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Stores API credentials by type, and ApiType is capped at 255 characters. Nothing
            // else in this schema references this table.
            migrationBuilder.CreateTable(
                name: "ApiInformations",
                columns: table => new
                {
                    ApiInformationId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ApiKey = table.Column<string>(type: "TEXT", nullable: false),
                    ApiType = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApiInformations", x => x.ApiInformationId);
                });

            // Context packs are created before Queries because Queries holds a foreign key to this
            // table.
            migrationBuilder.CreateTable(
                name: "ContextPacks",
                columns: table => new
                {
                    ContextPackId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Provider = table.Column<int>(type: "INTEGER", nullable: true),
                    ModelFamily = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ContentCanonical = table.Column<string>(type: "TEXT", nullable: false),
                    ContentHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    EstimatedTokens = table.Column<int>(type: "INTEGER", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // With the Sqlite:Autoincrement annotation, SQLite uses AUTOINCREMENT, so a
                    // deleted pack's id is never handed out again.
                    table.PrimaryKey("PK_ContextPacks", x => x.ContextPackId);
                });

            // Local endpoints keep their model list as text and record when it was last refreshed.
            // The BaseUrl column gets a unique index below.
            migrationBuilder.CreateTable(
                name: "LocalLlmEndpoints",
                columns: table => new
                {
                    LocalLlmEndpointId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    BaseUrl = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    ApiKey = table.Column<string>(type: "TEXT", nullable: true),
                    ModelsCsv = table.Column<string>(type: "TEXT", nullable: true),
                    ModelsRefreshedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalLlmEndpoints", x => x.LocalLlmEndpointId);
                });

            // Color is capped at 9 characters, which fits "#AARRGGBB" exactly: 1 for the hash plus
            // 8 hex digits.
            migrationBuilder.CreateTable(
                name: "Tags",
                columns: table => new
                {
                    TagId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Color = table.Column<string>(type: "TEXT", maxLength: 9, nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tags", x => x.TagId);
                });

            // Queries holds token counts split into cache-created, cache-read and uncached input.
            // It also holds an optional pack, an optional conversation Guid stored as TEXT, and a
            // completion flag stored as an INTEGER.
            migrationBuilder.CreateTable(
                name: "Queries",
                columns: table => new
                {
                    QueryId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ModelUsed = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    TokenCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CacheCreationInputTokens = table.Column<int>(type: "INTEGER", nullable: false),
                    CacheReadInputTokens = table.Column<int>(type: "INTEGER", nullable: false),
                    UncachedInputTokens = table.Column<int>(type: "INTEGER", nullable: false),
                    ContextPackId = table.Column<int>(type: "INTEGER", nullable: true),
                    ConversationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Options = table.Column<string>(type: "TEXT", maxLength: 511, nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExternalJobId = table.Column<string>(type: "TEXT", maxLength: 511, nullable: true),
                    IsCompleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Queries", x => x.QueryId);
                    // Deleting a context pack keeps its queries and sets their ContextPackId to
                    // NULL, because the column is nullable.
                    table.ForeignKey(
                        name: "FK_Queries_ContextPacks_ContextPackId",
                        column: x => x.ContextPackId,
                        principalTable: "ContextPacks",
                        principalColumn: "ContextPackId",
                        onDelete: ReferentialAction.SetNull);
                });

            // This is the join table for the many-to-many link between queries and tags. It has no
            // surrogate id.
            migrationBuilder.CreateTable(
                name: "QueryTags",
                columns: table => new
                {
                    QueryId = table.Column<int>(type: "INTEGER", nullable: false),
                    TagId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key (QueryId, TagId) lets a given tag be attached to a query
                    // only once. A second identical row is rejected.
                    table.PrimaryKey("PK_QueryTags", x => new { x.QueryId, x.TagId });
                    // Deleting a query removes its tag links along with it.
                    table.ForeignKey(
                        name: "FK_QueryTags_Queries_QueryId",
                        column: x => x.QueryId,
                        principalTable: "Queries",
                        principalColumn: "QueryId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a tag removes its links but leaves the queries in place.
                    table.ForeignKey(
                        name: "FK_QueryTags_Tags_TagId",
                        column: x => x.TagId,
                        principalTable: "Tags",
                        principalColumn: "TagId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Responses are created after Queries because every response must reference an
            // existing query.
            migrationBuilder.CreateTable(
                name: "Responses",
                columns: table => new
                {
                    ResponseId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    QueryId = table.Column<int>(type: "INTEGER", nullable: false),
                    TokenCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: false),
                    CitationsJson = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Responses", x => x.ResponseId);
                    // Deleting a query also deletes its response.
                    table.ForeignKey(
                        name: "FK_Responses_Queries_QueryId",
                        column: x => x.QueryId,
                        principalTable: "Queries",
                        principalColumn: "QueryId",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index speeds up lookups by ContentHash, a 64-character hex SHA-256 value. It is
            // not unique, so the database itself accepts two packs with the same hash.
            migrationBuilder.CreateIndex(
                name: "IX_ContextPacks_ContentHash",
                table: "ContextPacks",
                column: "ContentHash");

            // Pack names are indexed for lookup but may repeat.
            migrationBuilder.CreateIndex(
                name: "IX_ContextPacks_Name",
                table: "ContextPacks",
                column: "Name");

            // The unique index on BaseUrl means one row per endpoint address. The example program
            // looks a row up by BaseUrl before adding one for that reason.
            migrationBuilder.CreateIndex(
                name: "IX_LocalLlmEndpoints_BaseUrl",
                table: "LocalLlmEndpoints",
                column: "BaseUrl",
                unique: true);

            // The composite key of QueryTags does not cover the foreign key columns one by one, so
            // ContextPackId gets its own index here for joins and for the SET NULL update.
            migrationBuilder.CreateIndex(
                name: "IX_Queries_ContextPackId",
                table: "Queries",
                column: "ContextPackId");

            migrationBuilder.CreateIndex(
                name: "IX_Queries_ConversationId",
                table: "Queries",
                column: "ConversationId");

            // This index helps queries that filter on the completion flag.
            migrationBuilder.CreateIndex(
                name: "IX_Queries_IsCompleted",
                table: "Queries",
                column: "IsCompleted");

            // The composite key of QueryTags starts with QueryId, so finding all queries for a
            // given tag needs this separate index on TagId.
            migrationBuilder.CreateIndex(
                name: "IX_QueryTags_TagId",
                table: "QueryTags",
                column: "TagId");

            // Making QueryId unique here limits each query to at most one response.
            migrationBuilder.CreateIndex(
                name: "IX_Responses_QueryId",
                table: "Responses",
                column: "QueryId",
                unique: true);

            // Tag names are unique. Creating a second tag with an existing name fails at the
            // database.
            migrationBuilder.CreateIndex(
                name: "IX_Tags_Name",
                table: "Tags",
                column: "Name",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // ApiInformations and LocalLlmEndpoints have no relationships, so they can be dropped
            // first.
            migrationBuilder.DropTable(
                name: "ApiInformations");

            migrationBuilder.DropTable(
                name: "LocalLlmEndpoints");

            // QueryTags goes before both Tags and Queries, since it references both of them.
            migrationBuilder.DropTable(
                name: "QueryTags");

            // Responses goes before Queries, which it references.
            migrationBuilder.DropTable(
                name: "Responses");

            migrationBuilder.DropTable(
                name: "Tags");

            // Queries goes before ContextPacks because of its ContextPackId foreign key.
            migrationBuilder.DropTable(
                name: "Queries");

            migrationBuilder.DropTable(
                name: "ContextPacks");
        }
    }
}
