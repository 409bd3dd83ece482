/*
 * Defines the Entity Framework Core model for the SQLite store of user settings, computers and
 * services. It also supplies a factory the EF design-time tools use to build a context. Services
 * are linked to computers by computer name rather than by Id, so the name serves as the principal
 * key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using ServiceCredentials.Models;
using System.Diagnostics.CodeAnalysis;

namespace ServiceCredentials.Database;

public class SQLiteDbContext : DbContext
{
    public DbSet<UserSetting> UserSettings { get; set; } = null!;
    public DbSet<TargetComputer> Computers { get; set; } = null!;
    public DbSet<TargetService> Services { get; set; } = null!;

    public SQLiteDbContext([NotNull] DbContextOptions<SQLiteDbContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // UserSetting configuration
        modelBuilder.Entity<UserSetting>()
            .HasKey(e => e.Id);

        // TargetComputer configuration
        modelBuilder.Entity<TargetComputer>()
            .HasKey(e => e.Id);
        
        // The alternate key makes Name unique and lets TargetService.ComputerName point at it. EF
        // Core then treats Name as a key, so it cannot be changed on an entity that is already
        // saved.
        modelBuilder.Entity<TargetComputer>()
            .HasAlternateKey(e => e.Name);

        // TargetService configuration
        modelBuilder.Entity<TargetService>()
            .HasKey(e => e.Id);

        // Configure foreign key relationship with TargetComputer using Name
        modelBuilder.Entity<TargetService>()
            .HasOne<TargetComputer>()
            .WithMany()
            .HasForeignKey(s => s.ComputerName)
            .HasPrincipalKey(c => c.Name);

        // Called last, after this model's key and relationship setup.
        base.OnModelCreating(modelBuilder);
    }
}

internal class SQLiteDbContextFactory : IDesignTimeDbContextFactory<SQLiteDbContext>
{
    public SQLiteDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<SQLiteDbContext>();
        // Used only by the design-time tools; the relative file path resolves against their
        // working directory.
        optionsBuilder.UseSqlite("Data Source=servicecreds.db");

        return new SQLiteDbContext(optionsBuilder.Options);
    }
}
