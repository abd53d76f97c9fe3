/*
 * EF Core schema migration that adds an optional TEXT column Leitfaden to the Aufgaben table on
 * upgrade and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Einsatzklar.Infrastructure.Daten.Migrationen
{
    /// <inheritdoc />
    public partial class Phase3_Leitfaden : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing Aufgaben rows get NULL and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "Leitfaden",
                table: "Aufgaben",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any Leitfaden values already stored.
            migrationBuilder.DropColumn(
                name: "Leitfaden",
                table: "Aufgaben");
        }
    }
}
