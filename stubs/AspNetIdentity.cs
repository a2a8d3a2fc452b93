// Stand-in for ASP.NET Identity 2 (Microsoft.AspNet.Identity.Core and Microsoft.AspNet.Identity.EntityFramework), not
// served here: only the members this project calls (UsuariosServices, SchemaInitializer, the web sign-in), doing the
// real work through EF6, synchronously. Same messages, password hash format (PBKDF2: 0x00|salt16|subkey32, 1000
// iterations, base64) and tables (AspNetUsers, AspNetRoles, AspNetUserRoles) as the real library. No async API, store
// interfaces, claims, logins, lockout, tokens or OWIN parts.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Microsoft.AspNet.Identity
{
    /// <summary>Result of an identity operation: the error messages, none on success.</summary>
    public class IdentityResult
    {
        internal IdentityResult(params string[] errors)
        {
            Errors = errors;
        }

        public IEnumerable<string> Errors { get; private set; }
    }

    /// <summary>
    /// User API over the DbContext of a UserStore, with the rules of a plain UserManager: user names made of
    /// [A-Za-z0-9@_.] and not taken, passwords of at least 6 characters. Each change is saved at once.
    /// </summary>
    public class UserManager<TUser> where TUser : IdentityUser
    {
        private const int Iterations = 1000;
        private const int SaltSize = 16;
        private const int SubkeySize = 32;

        private readonly DbContext _context;
        private readonly DbSet<TUser> _users;
        private readonly DbSet<IdentityUserRole> _userRoles;

        public UserManager(UserStore<TUser> store)
        {
            _context = store.Context;
            _users = _context.Set<TUser>();
            _userRoles = _context.Set<IdentityUserRole>();
        }

        /// <summary>Checks the password, then the user; if both pass, adds the user with the password's hash.</summary>
        public virtual IdentityResult Create(TUser user, string password)
        {
            if (password == null)
                throw new ArgumentNullException("password");
            if (string.IsNullOrWhiteSpace(password) || password.Length < 6)
                return new IdentityResult("Passwords must be at least 6 characters.");
            user.PasswordHash = HashPassword(password);
            user.SecurityStamp = Guid.NewGuid().ToString();
            if (string.IsNullOrWhiteSpace(user.UserName))
                return new IdentityResult("Name cannot be null or empty.");
            if (!Regex.IsMatch(user.UserName, @"^[A-Za-z0-9@_\.]+$"))
                return new IdentityResult(string.Format(CultureInfo.CurrentCulture,
                    "User name {0} is invalid, can only contain letters or digits.", user.UserName));
            var owner = FindByName(user.UserName);
            if (owner != null && !string.Equals(owner.Id, user.Id))
                return new IdentityResult(string.Format(CultureInfo.CurrentCulture, "Name {0} is already taken.", user.UserName));
            _users.Add(user);
            _context.SaveChanges();
            return new IdentityResult();
        }

        /// <summary>Removes the user and its AspNetUserRoles rows.</summary>
        public virtual IdentityResult Delete(TUser user)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            _userRoles.RemoveRange(_userRoles.Where(ur => ur.UserId == user.Id));
            _users.Remove(user);
            _context.SaveChanges();
            return new IdentityResult();
        }

        public virtual TUser FindById(string userId)
        {
            return userId == null ? null : _users.Find(userId);
        }

        public virtual TUser FindByName(string userName)
        {
            var upper = userName.ToUpperInvariant();
            return Closest(_users.Where(u => u.UserName == userName || u.UserName.ToUpper() == upper).ToList(),
                u => u.UserName, userName);
        }

        public virtual TUser FindByEmail(string email)
        {
            var upper = email.ToUpperInvariant();
            return Closest(_users.Where(u => u.Email == email || u.Email.ToUpper() == upper).ToList(), u => u.Email, email);
        }

        /// <summary>Whether the password gives the subkey of the user's hash (see HashPassword).</summary>
        public virtual bool CheckPassword(TUser user, string password)
        {
            if (user == null || user.PasswordHash == null || password == null)
                return false;
            byte[] src;
            try
            {
                src = Convert.FromBase64String(user.PasswordHash);
            }
            catch (FormatException)
            {
                return false;
            }
            if (src.Length != 1 + SaltSize + SubkeySize || src[0] != 0)
                return false;
            int diff = 0;
            using (var deriveBytes = new Rfc2898DeriveBytes(password, src.Skip(1).Take(SaltSize).ToArray(), Iterations))
            {
                var subkey = deriveBytes.GetBytes(SubkeySize);
                // Constant-time comparison.
                for (int i = 0; i < SubkeySize; i++)
                    diff |= src[1 + SaltSize + i] ^ subkey[i];
            }
            return diff == 0;
        }

        /// <summary>Adds the AspNetUserRoles row. Throws if the user or the role does not exist.</summary>
        public virtual IdentityResult AddToRole(string userId, string role)
        {
            var user = FindById(userId);
            if (user == null)
                throw new InvalidOperationException("UserId not found.");
            var found = FindRole(role);
            if (found == null)
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Role {0} does not exist.", role));
            if (_userRoles.Any(ur => ur.UserId == user.Id && ur.RoleId == found.Id))
                return new IdentityResult("User already in role.");
            _userRoles.Add(new IdentityUserRole { UserId = user.Id, RoleId = found.Id });
            _context.SaveChanges();
            return new IdentityResult();
        }

        public virtual IdentityResult RemoveFromRole(string userId, string role)
        {
            var user = FindById(userId);
            if (user == null)
                throw new InvalidOperationException("UserId not found.");
            var found = FindRole(role);
            var userRole = found == null ? null : _userRoles.FirstOrDefault(ur => ur.UserId == user.Id && ur.RoleId == found.Id);
            if (userRole == null)
                return new IdentityResult("User is not in role.");
            _userRoles.Remove(userRole);
            _context.SaveChanges();
            return new IdentityResult();
        }

        // Case-insensitive like SQL Server's default collation. SQLite's upper() folds ASCII only, so the query tries an
        // exact match too, and an exact match wins here.
        private static TUser Closest(List<TUser> candidates, Func<TUser, string> key, string value)
        {
            return candidates.FirstOrDefault(u => string.Equals(key(u), value, StringComparison.Ordinal))
                ?? candidates.FirstOrDefault(u => string.Equals(key(u), value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The role with this name in any case, or null.</summary>
        private IdentityRole FindRole(string roleName)
        {
            if (string.IsNullOrWhiteSpace(roleName))
                throw new ArgumentException("Value cannot be null or empty.", "roleName");
            var upper = roleName.ToUpper();
            return _context.Set<IdentityRole>().FirstOrDefault(r => r.Name.ToUpper() == upper);
        }

        /// <summary>
        /// PBKDF2 (HMAC-SHA1, 1000 iterations) with a random 16-byte salt and a 32-byte subkey, stored as
        /// base64(0x00 | salt | subkey): the format of ASP.NET Identity 2 (hashes are interchangeable with it).
        /// </summary>
        private static string HashPassword(string password)
        {
            var output = new byte[1 + SaltSize + SubkeySize];
            using (var deriveBytes = new Rfc2898DeriveBytes(password, SaltSize, Iterations))
            {
                Buffer.BlockCopy(deriveBytes.Salt, 0, output, 1, SaltSize);
                Buffer.BlockCopy(deriveBytes.GetBytes(SubkeySize), 0, output, 1 + SaltSize, SubkeySize);
            }
            return Convert.ToBase64String(output);
        }
    }
}

namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>Row of AspNetUserRoles (key UserId + RoleId).</summary>
    public class IdentityUserRole
    {
        public virtual string UserId { get; set; }
        public virtual string RoleId { get; set; }
    }

    /// <summary>Row of AspNetUsers. Id is a new guid string.</summary>
    public class IdentityUser
    {
        public IdentityUser()
        {
            Id = Guid.NewGuid().ToString();
            Roles = new List<IdentityUserRole>();
        }

        public virtual string Id { get; set; }
        public virtual string UserName { get; set; }
        public virtual string Email { get; set; }
        public virtual string PasswordHash { get; set; }
        public virtual string SecurityStamp { get; set; }
        public virtual ICollection<IdentityUserRole> Roles { get; private set; }
    }

    /// <summary>Row of AspNetRoles. Id is a new guid string.</summary>
    public class IdentityRole
    {
        public IdentityRole()
        {
            Id = Guid.NewGuid().ToString();
            Users = new List<IdentityUserRole>();
        }

        public IdentityRole(string roleName) : this()
        {
            Name = roleName;
        }

        public virtual string Id { get; set; }
        public virtual string Name { get; set; }
        public virtual ICollection<IdentityUserRole> Users { get; private set; }
    }

    /// <summary>DbContext with Users (AspNetUsers), Roles (AspNetRoles) and AspNetUserRoles.</summary>
    public class IdentityDbContext<TUser> : DbContext where TUser : IdentityUser
    {
        public IdentityDbContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        public virtual IDbSet<TUser> Users { get; set; }

        public virtual IDbSet<IdentityRole> Roles { get; set; }

        /// <summary>Derived contexts that override this must call base.OnModelCreating(modelBuilder).</summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            var user = modelBuilder.Entity<TUser>().ToTable("AspNetUsers");
            user.HasKey(u => u.Id);
            user.HasMany(u => u.Roles).WithRequired().HasForeignKey(ur => ur.UserId);
            user.Property(u => u.Id).HasMaxLength(128);
            user.Property(u => u.UserName).IsRequired().HasMaxLength(256);
            user.Property(u => u.Email).HasMaxLength(256);

            var userRole = modelBuilder.Entity<IdentityUserRole>().ToTable("AspNetUserRoles");
            userRole.HasKey(r => new { r.UserId, r.RoleId });
            userRole.Property(r => r.UserId).HasMaxLength(128);
            userRole.Property(r => r.RoleId).HasMaxLength(128);

            var role = modelBuilder.Entity<IdentityRole>().ToTable("AspNetRoles");
            role.HasKey(r => r.Id);
            role.Property(r => r.Id).HasMaxLength(128);
            role.Property(r => r.Name).IsRequired().HasMaxLength(256);
            role.HasMany(r => r.Users).WithRequired().HasForeignKey(ur => ur.RoleId);
        }
    }

    /// <summary>The DbContext (an IdentityDbContext, or one whose model holds its entities) a UserManager works on.</summary>
    public class UserStore<TUser> where TUser : IdentityUser
    {
        public UserStore(DbContext context)
        {
            Context = context;
        }

        internal DbContext Context { get; private set; }
    }
}
