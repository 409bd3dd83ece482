/*
 * Builds the first SQLite schema: Computers with an autoincrement Id and a unique Name,
 * UserSettings keyed by a supplied Id, and Services linked to Computers through the computer name.
 * Up creates the tables so that Computers exists before Services refers to it. Down drops them in
 * the reverse order, so the Services foreign key never points at a missing table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ServiceCredentials.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The in-memory Password of the model has no column; only StoredPassword is kept,
            // holding encrypted text or an empty string.
            migrationBuilder.CreateTable(
                name: "Computers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    Domain = table.Column<string>(type: "TEXT", nullable: false),
                    StoredPassword = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Computers", x => x.Id);
                    // This alternate key on Name lets Services reference a computer by its name.
                    // It also rejects a second computer with the same name.
                    table.UniqueConstraint("AK_Computers_Name", x => x.Name);
                });

            // Id carries no autoincrement annotation because the UserSetting option value itself
            // is stored as the key.
            migrationBuilder.CreateTable(
                name: "UserSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserSettings", x => x.Id);
                });

            // Type, ServiceState and CurrentStatus are enums stored as their integer values, and
            // the in-memory PasswordUsed has no column.
            migrationBuilder.CreateTable(
                name: "Services",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ComputerName = table.Column<string>(type: "TEXT", nullable: false),
                    ServiceName = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    RunningAs = table.Column<string>(type: "TEXT", nullable: false),
                    UsernameUsed = table.Column<string>(type: "TEXT", nullable: false),
                    DomainUsed = table.Column<string>(type: "TEXT", nullable: false),
                    ServiceState = table.Column<int>(type: "INTEGER", nullable: false),
                    StatusDisplayText = table.Column<string>(type: "TEXT", nullable: false),
                    CurrentStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Services", x => x.Id);
                    // With cascade delete, removing a computer row also deletes its service and
                    // task rows; RemoveComputer relies on this.
                    table.ForeignKey(
                        name: "FK_Services_Computers_ComputerName",
                        column: x => x.ComputerName,
                        principalTable: "Computers",
                        principalColumn: "Name",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes the foreign key column so that the rows of one computer can be looked up by
            // its name.
            migrationBuilder.CreateIndex(
                name: "IX_Services_ComputerName",
                table: "Services",
                column: "ComputerName");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Services is dropped first because its foreign key depends on Computers.
            migrationBuilder.DropTable(
                name: "Services");

            migrationBuilder.DropTable(
                name: "UserSettings");

            migrationBuilder.DropTable(
                name: "Computers");
        }
    }
}
