using ServiceCredentials.Database;
using ServiceCredentials.Models;
using ServiceCredentials.Utils;
using System.DirectoryServices;

namespace ServiceCredentials.Services
{
    /// <summary>
    /// The computers in the database, and the computer objects of an Active Directory container.
    /// A password is written to the database only when StoreCredentialsInDatabase is on, and then
    /// only encrypted; otherwise it stays in memory for the session.
    /// </summary>
    public class ComputerService
    {
        private readonly ILogger<ComputerService> _logger;
        private readonly SQLiteDbContext _db;
        private readonly UserSettingsHelper _settings;
        private readonly EncryptionHelper _encryption;

        public ComputerService(ILogger<ComputerService> logger, SQLiteDbContext dbContext, UserSettingsHelper settings, EncryptionHelper encryption)
        {
            _logger = logger;
            _db = dbContext;
            _settings = settings;
            _encryption = encryption;
        }

        /// <summary>
        /// Every computer, with its stored password decrypted.
        /// </summary>
        public List<TargetComputer> GetComputers()
        {
            var computers = _db.Computers.ToList();
            foreach (var computer in computers)
            {
                computer.Password = _encryption.Decrypt(computer.StoredPassword);
            }
            return computers;
        }

        public TargetComputer AddComputer(string name)
        {
            var computer = new TargetComputer { Name = name };
            _db.Computers.Add(computer);
            _db.SaveChanges();
            _logger.LogInformation("Computer {ComputerName} added", name);
            return computer;
        }

        /// <summary>
        /// Removes the computer together with its services and tasks.
        /// </summary>
        public void RemoveComputer(TargetComputer computer)
        {
            _db.Computers.Remove(computer);
            _db.SaveChanges();
            _logger.LogInformation("Computer {ComputerName} removed", computer.Name);
        }

        /// <summary>
        /// Saves the credentials of a computer from GetComputers or AddComputer.
        /// </summary>
        public void SaveCredentials(TargetComputer computer)
        {
            computer.StoredPassword = _settings.StoreCredentialsInDatabase ? _encryption.Encrypt(computer.Password) : string.Empty;
            _db.SaveChanges();
        }

        /// <summary>
        /// The names of the computer objects anywhere under the LDAP container path.
        /// </summary>
        public List<string> GetComputersInContainer(string containerPath)
        {
            using var container = new DirectoryEntry(containerPath);
            using var searcher = new DirectorySearcher(container, "(objectClass=computer)") { PageSize = 1000, SearchScope = SearchScope.Subtree };
            searcher.PropertiesToLoad.Add("name");
            using SearchResultCollection results = searcher.FindAll();
            return results.Cast<SearchResult>()
                .Where(result => result.Properties["name"].Count > 0)
                .Select(result => result.Properties["name"][0].ToString()!)
                .ToList();
        }
    }
}
