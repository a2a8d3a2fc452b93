// Stand-in for ASP.NET Identity 2 (Microsoft.AspNet.Identity.Core and Microsoft.AspNet.Identity.EntityFramework), not
// served here: only the members this project calls (UsuariosServices, the web sign-in), doing the real work through EF6.
// Same messages, password hash format (PBKDF2: 0x00|salt16|subkey32, 1000 iterations, base64) and tables
// (AspNetUsers, AspNetRoles, AspNetUserRoles) as the real library. No claims, logins, lockout, tokens or OWIN parts.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Microsoft.AspNet.Identity
{
    /// <summary>A user with a string key.</summary>
    public interface IUser
    {
        string Id { get; }
        string UserName { get; set; }
    }

    /// <summary>Result of an identity operation: Succeeded, or the error messages.</summary>
    public class IdentityResult
    {
        private static readonly IdentityResult _success = new IdentityResult(true);

        public IdentityResult(params string[] errors) : this((IEnumerable<string>)errors)
        {
        }

        public IdentityResult(IEnumerable<string> errors)
        {
            var list = errors == null ? new List<string>() : errors.ToList();
            if (list.Count == 0)
                list.Add("An unknown failure has occured.");
            Succeeded = false;
            Errors = list;
        }

        protected IdentityResult(bool success)
        {
            Succeeded = success;
            Errors = new string[0];
        }

        public bool Succeeded { get; private set; }

        public IEnumerable<string> Errors { get; private set; }

        public static IdentityResult Success
        {
            get { return _success; }
        }

        public static IdentityResult Failed(params string[] errors)
        {
            return new IdentityResult(errors);
        }
    }

    public enum PasswordVerificationResult
    {
        Failed = 0,
        Success = 1,
        SuccessRehashNeeded = 2
    }

    public interface IPasswordHasher
    {
        string HashPassword(string password);
        PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword);
    }

    /// <summary>
    /// PBKDF2 (HMAC-SHA1, 1000 iterations) with a random 16-byte salt and a 32-byte subkey, stored as
    /// base64(0x00 | salt | subkey): the format of ASP.NET Identity 2 (hashes are interchangeable with it).
    /// </summary>
    public class PasswordHasher : IPasswordHasher
    {
        private const int Iterations = 1000;
        private const int SaltSize = 16;
        private const int SubkeySize = 32;

        public virtual string HashPassword(string password)
        {
            if (password == null)
                throw new ArgumentNullException("password");
            byte[] salt;
            byte[] subkey;
            using (var deriveBytes = new Rfc2898DeriveBytes(password, SaltSize, Iterations))
            {
                salt = deriveBytes.Salt;
                subkey = deriveBytes.GetBytes(SubkeySize);
            }
            var output = new byte[1 + SaltSize + SubkeySize];
            Buffer.BlockCopy(salt, 0, output, 1, SaltSize);
            Buffer.BlockCopy(subkey, 0, output, 1 + SaltSize, SubkeySize);
            return Convert.ToBase64String(output);
        }

        public virtual PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (hashedPassword == null || providedPassword == null)
                return PasswordVerificationResult.Failed;
            byte[] src;
            try
            {
                src = Convert.FromBase64String(hashedPassword);
            }
            catch (FormatException)
            {
                return PasswordVerificationResult.Failed;
            }
            if (src.Length != 1 + SaltSize + SubkeySize || src[0] != 0)
                return PasswordVerificationResult.Failed;
            var salt = new byte[SaltSize];
            Buffer.BlockCopy(src, 1, salt, 0, SaltSize);
            var storedSubkey = new byte[SubkeySize];
            Buffer.BlockCopy(src, 1 + SaltSize, storedSubkey, 0, SubkeySize);
            byte[] generatedSubkey;
            using (var deriveBytes = new Rfc2898DeriveBytes(providedPassword, salt, Iterations))
            {
                generatedSubkey = deriveBytes.GetBytes(SubkeySize);
            }
            // Constant-time comparison.
            int diff = 0;
            for (int i = 0; i < SubkeySize; i++)
                diff |= storedSubkey[i] ^ generatedSubkey[i];
            return diff == 0 ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
        }
    }

    public interface IIdentityValidator<in T>
    {
        Task<IdentityResult> ValidateAsync(T item);
    }

    /// <summary>Password rule of a plain UserManager: at least RequiredLength characters.</summary>
    public class MinimumLengthValidator : IIdentityValidator<string>
    {
        public MinimumLengthValidator(int requiredLength)
        {
            RequiredLength = requiredLength;
        }

        public int RequiredLength { get; set; }

        public virtual Task<IdentityResult> ValidateAsync(string item)
        {
            if (string.IsNullOrWhiteSpace(item) || item.Length < RequiredLength)
                return Task.FromResult(IdentityResult.Failed(string.Format(CultureInfo.CurrentCulture,
                    "Passwords must be at least {0} characters.", RequiredLength)));
            return Task.FromResult(IdentityResult.Success);
        }
    }

    /// <summary>User rules of a plain UserManager: user name present, made of [A-Za-z0-9@_.] and not taken.</summary>
    public class UserValidator<TUser> : IIdentityValidator<TUser> where TUser : class, IUser
    {
        public UserValidator(UserManager<TUser> manager)
        {
            if (manager == null)
                throw new ArgumentNullException("manager");
            Manager = manager;
            AllowOnlyAlphanumericUserNames = true;
        }

        public bool AllowOnlyAlphanumericUserNames { get; set; }

        public bool RequireUniqueEmail { get; set; }

        private UserManager<TUser> Manager { get; set; }

        public virtual async Task<IdentityResult> ValidateAsync(TUser item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(item.UserName))
            {
                errors.Add("Name cannot be null or empty.");
            }
            else if (AllowOnlyAlphanumericUserNames && !Regex.IsMatch(item.UserName, @"^[A-Za-z0-9@_\.]+$"))
            {
                errors.Add(string.Format(CultureInfo.CurrentCulture,
                    "User name {0} is invalid, can only contain letters or digits.", item.UserName));
            }
            else
            {
                var owner = await Manager.FindByNameAsync(item.UserName);
                if (owner != null && !string.Equals(owner.Id, item.Id))
                    errors.Add(string.Format(CultureInfo.CurrentCulture, "Name {0} is already taken.", item.UserName));
            }
            if (RequireUniqueEmail)
            {
                var emailStore = Manager.Store as IUserEmailStore<TUser>;
                var email = emailStore == null ? null : await emailStore.GetEmailAsync(item);
                if (string.IsNullOrWhiteSpace(email))
                {
                    errors.Add("Email cannot be null or empty.");
                }
                else
                {
                    try
                    {
                        new System.Net.Mail.MailAddress(email);
                        var owner = await Manager.FindByEmailAsync(email);
                        if (owner != null && !string.Equals(owner.Id, item.Id))
                            errors.Add(string.Format(CultureInfo.CurrentCulture, "Email '{0}' is already taken.", email));
                    }
                    catch (FormatException)
                    {
                        errors.Add(string.Format(CultureInfo.CurrentCulture, "Email '{0}' is invalid.", email));
                    }
                }
            }
            return errors.Count > 0 ? IdentityResult.Failed(errors.ToArray()) : IdentityResult.Success;
        }
    }

    public interface IUserStore<TUser> : IDisposable where TUser : class, IUser
    {
        Task CreateAsync(TUser user);
        Task UpdateAsync(TUser user);
        Task DeleteAsync(TUser user);
        Task<TUser> FindByIdAsync(string userId);
        Task<TUser> FindByNameAsync(string userName);
    }

    public interface IUserPasswordStore<TUser> : IUserStore<TUser> where TUser : class, IUser
    {
        Task SetPasswordHashAsync(TUser user, string passwordHash);
        Task<string> GetPasswordHashAsync(TUser user);
        Task<bool> HasPasswordAsync(TUser user);
    }

    public interface IUserSecurityStampStore<TUser> : IUserStore<TUser> where TUser : class, IUser
    {
        Task SetSecurityStampAsync(TUser user, string stamp);
        Task<string> GetSecurityStampAsync(TUser user);
    }

    public interface IUserRoleStore<TUser> : IUserStore<TUser> where TUser : class, IUser
    {
        Task AddToRoleAsync(TUser user, string roleName);
        Task RemoveFromRoleAsync(TUser user, string roleName);
        Task<IList<string>> GetRolesAsync(TUser user);
        Task<bool> IsInRoleAsync(TUser user, string roleName);
    }

    public interface IUserEmailStore<TUser> : IUserStore<TUser> where TUser : class, IUser
    {
        Task SetEmailAsync(TUser user, string email);
        Task<string> GetEmailAsync(TUser user);
        Task<TUser> FindByEmailAsync(string email);
    }

    /// <summary>
    /// User API over a store. The *Async methods do their work synchronously (EF6 sync calls) and return completed
    /// tasks; the synchronous forms (Create, FindByName, AddToRole, ...) are the extension methods of
    /// <see cref="UserManagerExtensions"/>, as in the real library.
    /// </summary>
    public class UserManager<TUser> : IDisposable where TUser : class, IUser
    {
        private bool _disposed;

        public UserManager(IUserStore<TUser> store)
        {
            if (store == null)
                throw new ArgumentNullException("store");
            Store = store;
            UserValidator = new UserValidator<TUser>(this);
            PasswordValidator = new MinimumLengthValidator(6);
            PasswordHasher = new PasswordHasher();
        }

        protected internal IUserStore<TUser> Store { get; set; }

        public IPasswordHasher PasswordHasher { get; set; }

        public IIdentityValidator<TUser> UserValidator { get; set; }

        public IIdentityValidator<string> PasswordValidator { get; set; }

        public virtual async Task<IdentityResult> CreateAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            await UpdateSecurityStampInternal(user);
            var result = await UserValidator.ValidateAsync(user);
            if (!result.Succeeded)
                return result;
            await Store.CreateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            ThrowIfDisposed();
            var passwordStore = GetPasswordStore();
            if (user == null)
                throw new ArgumentNullException("user");
            if (password == null)
                throw new ArgumentNullException("password");
            var result = await UpdatePassword(passwordStore, user, password);
            if (!result.Succeeded)
                return result;
            return await CreateAsync(user);
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            var result = await UserValidator.ValidateAsync(user);
            if (!result.Succeeded)
                return result;
            await Store.UpdateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> DeleteAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            await Store.DeleteAsync(user);
            return IdentityResult.Success;
        }

        public virtual Task<TUser> FindByIdAsync(string userId)
        {
            ThrowIfDisposed();
            return Store.FindByIdAsync(userId);
        }

        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            ThrowIfDisposed();
            if (userName == null)
                throw new ArgumentNullException("userName");
            return Store.FindByNameAsync(userName);
        }

        public virtual Task<TUser> FindByEmailAsync(string email)
        {
            ThrowIfDisposed();
            if (email == null)
                throw new ArgumentNullException("email");
            return GetEmailStore().FindByEmailAsync(email);
        }

        /// <summary>The user with this name and password, or null.</summary>
        public virtual async Task<TUser> FindAsync(string userName, string password)
        {
            ThrowIfDisposed();
            var user = await FindByNameAsync(userName);
            if (user == null)
                return null;
            return await CheckPasswordAsync(user, password) ? user : null;
        }

        public virtual async Task<bool> CheckPasswordAsync(TUser user, string password)
        {
            ThrowIfDisposed();
            var passwordStore = GetPasswordStore();
            if (user == null)
                return false;
            var hash = await passwordStore.GetPasswordHashAsync(user);
            return PasswordHasher.VerifyHashedPassword(hash, password) != PasswordVerificationResult.Failed;
        }

        public virtual async Task<IdentityResult> AddToRoleAsync(string userId, string role)
        {
            ThrowIfDisposed();
            var roleStore = GetRoleStore();
            var user = await FindUserByIdOrThrow(userId);
            var userRoles = await roleStore.GetRolesAsync(user);
            if (userRoles.Contains(role))
                return new IdentityResult("User already in role.");
            await roleStore.AddToRoleAsync(user, role);
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> RemoveFromRoleAsync(string userId, string role)
        {
            ThrowIfDisposed();
            var roleStore = GetRoleStore();
            var user = await FindUserByIdOrThrow(userId);
            if (!await roleStore.IsInRoleAsync(user, role))
                return new IdentityResult("User is not in role.");
            await roleStore.RemoveFromRoleAsync(user, role);
            return await UpdateAsync(user);
        }

        public virtual async Task<IList<string>> GetRolesAsync(string userId)
        {
            ThrowIfDisposed();
            var roleStore = GetRoleStore();
            var user = await FindUserByIdOrThrow(userId);
            return await roleStore.GetRolesAsync(user);
        }

        public virtual async Task<bool> IsInRoleAsync(string userId, string role)
        {
            ThrowIfDisposed();
            var roleStore = GetRoleStore();
            var user = await FindUserByIdOrThrow(userId);
            return await roleStore.IsInRoleAsync(user, role);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
                Store.Dispose();
            _disposed = true;
        }

        private async Task<TUser> FindUserByIdOrThrow(string userId)
        {
            var user = await FindByIdAsync(userId);
            if (user == null)
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "UserId not found.", userId));
            return user;
        }

        private async Task<IdentityResult> UpdatePassword(IUserPasswordStore<TUser> passwordStore, TUser user, string newPassword)
        {
            var result = await PasswordValidator.ValidateAsync(newPassword);
            if (!result.Succeeded)
                return result;
            await passwordStore.SetPasswordHashAsync(user, PasswordHasher.HashPassword(newPassword));
            await UpdateSecurityStampInternal(user);
            return IdentityResult.Success;
        }

        private async Task UpdateSecurityStampInternal(TUser user)
        {
            var stampStore = Store as IUserSecurityStampStore<TUser>;
            if (stampStore != null)
                await stampStore.SetSecurityStampAsync(user, Guid.NewGuid().ToString());
        }

        private IUserPasswordStore<TUser> GetPasswordStore()
        {
            var store = Store as IUserPasswordStore<TUser>;
            if (store == null)
                throw new NotSupportedException("Store does not implement IUserPasswordStore<TUser>.");
            return store;
        }

        private IUserRoleStore<TUser> GetRoleStore()
        {
            var store = Store as IUserRoleStore<TUser>;
            if (store == null)
                throw new NotSupportedException("Store does not implement IUserRoleStore<TUser>.");
            return store;
        }

        private IUserEmailStore<TUser> GetEmailStore()
        {
            var store = Store as IUserEmailStore<TUser>;
            if (store == null)
                throw new NotSupportedException("Store does not implement IUserEmailStore<TUser>.");
            return store;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);
        }
    }

    /// <summary>Synchronous forms of the UserManager methods (as Microsoft.AspNet.Identity.UserManagerExtensions).</summary>
    public static class UserManagerExtensions
    {
        public static IdentityResult Create<TUser>(this UserManager<TUser> manager, TUser user) where TUser : class, IUser
        {
            return Run(Check(manager).CreateAsync(user));
        }

        public static IdentityResult Create<TUser>(this UserManager<TUser> manager, TUser user, string password) where TUser : class, IUser
        {
            return Run(Check(manager).CreateAsync(user, password));
        }

        public static IdentityResult Update<TUser>(this UserManager<TUser> manager, TUser user) where TUser : class, IUser
        {
            return Run(Check(manager).UpdateAsync(user));
        }

        public static IdentityResult Delete<TUser>(this UserManager<TUser> manager, TUser user) where TUser : class, IUser
        {
            return Run(Check(manager).DeleteAsync(user));
        }

        public static TUser FindById<TUser>(this UserManager<TUser> manager, string userId) where TUser : class, IUser
        {
            return Run(Check(manager).FindByIdAsync(userId));
        }

        public static TUser FindByName<TUser>(this UserManager<TUser> manager, string userName) where TUser : class, IUser
        {
            return Run(Check(manager).FindByNameAsync(userName));
        }

        public static TUser FindByEmail<TUser>(this UserManager<TUser> manager, string email) where TUser : class, IUser
        {
            return Run(Check(manager).FindByEmailAsync(email));
        }

        public static TUser Find<TUser>(this UserManager<TUser> manager, string userName, string password) where TUser : class, IUser
        {
            return Run(Check(manager).FindAsync(userName, password));
        }

        public static bool CheckPassword<TUser>(this UserManager<TUser> manager, TUser user, string password) where TUser : class, IUser
        {
            return Run(Check(manager).CheckPasswordAsync(user, password));
        }

        public static IdentityResult AddToRole<TUser>(this UserManager<TUser> manager, string userId, string role) where TUser : class, IUser
        {
            return Run(Check(manager).AddToRoleAsync(userId, role));
        }

        public static IdentityResult RemoveFromRole<TUser>(this UserManager<TUser> manager, string userId, string role) where TUser : class, IUser
        {
            return Run(Check(manager).RemoveFromRoleAsync(userId, role));
        }

        public static IList<string> GetRoles<TUser>(this UserManager<TUser> manager, string userId) where TUser : class, IUser
        {
            return Run(Check(manager).GetRolesAsync(userId));
        }

        public static bool IsInRole<TUser>(this UserManager<TUser> manager, string userId, string role) where TUser : class, IUser
        {
            return Run(Check(manager).IsInRoleAsync(userId, role));
        }

        private static UserManager<TUser> Check<TUser>(UserManager<TUser> manager) where TUser : class, IUser
        {
            if (manager == null)
                throw new ArgumentNullException("manager");
            return manager;
        }

        // The store works synchronously, so these tasks are already complete: no deadlock under ASP.NET.
        private static T Run<T>(Task<T> task)
        {
            return task.GetAwaiter().GetResult();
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
    public class IdentityUser : IUser
    {
        public IdentityUser()
        {
            Id = Guid.NewGuid().ToString();
            Roles = new List<IdentityUserRole>();
        }

        public IdentityUser(string userName) : this()
        {
            UserName = userName;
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
        public IdentityDbContext() : this("DefaultConnection")
        {
        }

        public IdentityDbContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        /// <summary>throwIfV1Schema is accepted for compatibility; there is no Identity 1 schema here.</summary>
        public IdentityDbContext(string nameOrConnectionString, bool throwIfV1Schema) : base(nameOrConnectionString)
        {
        }

        public IdentityDbContext(string nameOrConnectionString, DbCompiledModel model) : base(nameOrConnectionString, model)
        {
        }

        public IdentityDbContext(DbCompiledModel model) : base(model)
        {
        }

        public IdentityDbContext(DbConnection existingConnection, bool contextOwnsConnection)
            : base(existingConnection, contextOwnsConnection)
        {
        }

        public IdentityDbContext(DbConnection existingConnection, DbCompiledModel model, bool contextOwnsConnection)
            : base(existingConnection, model, contextOwnsConnection)
        {
        }

        public virtual IDbSet<TUser> Users { get; set; }

        public virtual IDbSet<IdentityRole> Roles { get; set; }

        /// <summary>Derived contexts that override this must call base.OnModelCreating(modelBuilder).</summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            if (modelBuilder == null)
                throw new ArgumentNullException("modelBuilder");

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

    /// <summary>
    /// EF6 user store over a DbContext whose model holds TUser, IdentityRole and IdentityUserRole (an
    /// IdentityDbContext). Saves after each change (AutoSaveChanges) like the real store.
    /// </summary>
    public class UserStore<TUser> : IUserPasswordStore<TUser>, IUserSecurityStampStore<TUser>, IUserRoleStore<TUser>,
        IUserEmailStore<TUser> where TUser : IdentityUser
    {
        private bool _disposed;

        public UserStore(DbContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            Context = context;
            AutoSaveChanges = true;
        }

        public DbContext Context { get; private set; }

        public bool AutoSaveChanges { get; set; }

        /// <summary>Dispose the context with the store (false: the caller owns it).</summary>
        public bool DisposeContext { get; set; }

        public IQueryable<TUser> Users
        {
            get { return UserSet; }
        }

        private DbSet<TUser> UserSet
        {
            get { return Context.Set<TUser>(); }
        }

        private DbSet<IdentityRole> RoleSet
        {
            get { return Context.Set<IdentityRole>(); }
        }

        private DbSet<IdentityUserRole> UserRoleSet
        {
            get { return Context.Set<IdentityUserRole>(); }
        }

        public virtual Task CreateAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            UserSet.Add(user);
            SaveChanges();
            return Task.FromResult(0);
        }

        public virtual Task UpdateAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            var entry = Context.Entry(user);
            if (entry.State == EntityState.Detached)
            {
                UserSet.Attach(user);
                entry = Context.Entry(user);
                entry.State = EntityState.Modified;
            }
            SaveChanges();
            return Task.FromResult(0);
        }

        public virtual Task DeleteAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            var userId = user.Id;
            foreach (var userRole in UserRoleSet.Where(ur => ur.UserId == userId).ToList())
                UserRoleSet.Remove(userRole);
            if (Context.Entry(user).State == EntityState.Detached)
                UserSet.Attach(user);
            UserSet.Remove(user);
            SaveChanges();
            return Task.FromResult(0);
        }

        public virtual Task<TUser> FindByIdAsync(string userId)
        {
            ThrowIfDisposed();
            return Task.FromResult(userId == null ? null : UserSet.Find(userId));
        }

        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            ThrowIfDisposed();
            if (userName == null)
                return Task.FromResult<TUser>(null);
            // Case-insensitive like SQL Server's default collation. SQLite's upper() folds ASCII only, so an exact
            // match is tried too.
            var upper = userName.ToUpperInvariant();
            var candidates = UserSet.Where(u => u.UserName == userName || u.UserName.ToUpper() == upper).ToList();
            return Task.FromResult(candidates.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.Ordinal))
                ?? candidates.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase)));
        }

        public virtual Task<TUser> FindByEmailAsync(string email)
        {
            ThrowIfDisposed();
            if (email == null)
                return Task.FromResult<TUser>(null);
            var upper = email.ToUpperInvariant();
            var candidates = UserSet.Where(u => u.Email == email || u.Email.ToUpper() == upper).ToList();
            return Task.FromResult(candidates.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.Ordinal))
                ?? candidates.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)));
        }

        public virtual Task SetEmailAsync(TUser user, string email)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            user.Email = email;
            return Task.FromResult(0);
        }

        public virtual Task<string> GetEmailAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            return Task.FromResult(user.Email);
        }

        public virtual Task SetPasswordHashAsync(TUser user, string passwordHash)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            user.PasswordHash = passwordHash;
            return Task.FromResult(0);
        }

        public virtual Task<string> GetPasswordHashAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            return Task.FromResult(user.PasswordHash);
        }

        public virtual Task<bool> HasPasswordAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            return Task.FromResult(user.PasswordHash != null);
        }

        public virtual Task SetSecurityStampAsync(TUser user, string stamp)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            user.SecurityStamp = stamp;
            return Task.FromResult(0);
        }

        public virtual Task<string> GetSecurityStampAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            return Task.FromResult(user.SecurityStamp);
        }

        /// <summary>Adds the AspNetUserRoles row (saved by the manager's update). Throws if the role does not exist.</summary>
        public virtual Task AddToRoleAsync(TUser user, string roleName)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            if (string.IsNullOrWhiteSpace(roleName))
                throw new ArgumentException("Value cannot be null or empty.", "roleName");
            var role = FindRole(roleName);
            if (role == null)
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Role {0} does not exist.", roleName));
            var userId = user.Id;
            var roleId = role.Id;
            if (!UserRoleSet.Local.Any(ur => ur.UserId == userId && ur.RoleId == roleId)
                && !UserRoleSet.Any(ur => ur.UserId == userId && ur.RoleId == roleId))
                UserRoleSet.Add(new IdentityUserRole { UserId = userId, RoleId = roleId });
            return Task.FromResult(0);
        }

        public virtual Task RemoveFromRoleAsync(TUser user, string roleName)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            if (string.IsNullOrWhiteSpace(roleName))
                throw new ArgumentException("Value cannot be null or empty.", "roleName");
            var role = FindRole(roleName);
            if (role != null)
            {
                var userId = user.Id;
                var roleId = role.Id;
                var userRole = UserRoleSet.FirstOrDefault(ur => ur.UserId == userId && ur.RoleId == roleId);
                if (userRole != null)
                    UserRoleSet.Remove(userRole);
            }
            return Task.FromResult(0);
        }

        public virtual Task<IList<string>> GetRolesAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            var userId = user.Id;
            IList<string> names = (from ur in UserRoleSet
                                   join r in RoleSet on ur.RoleId equals r.Id
                                   where ur.UserId == userId
                                   select r.Name).ToList();
            return Task.FromResult(names);
        }

        public virtual Task<bool> IsInRoleAsync(TUser user, string roleName)
        {
            ThrowIfDisposed();
            if (user == null)
                throw new ArgumentNullException("user");
            if (string.IsNullOrWhiteSpace(roleName))
                throw new ArgumentException("Value cannot be null or empty.", "roleName");
            var role = FindRole(roleName);
            if (role == null)
                return Task.FromResult(false);
            var userId = user.Id;
            var roleId = role.Id;
            return Task.FromResult(UserRoleSet.Any(ur => ur.UserId == userId && ur.RoleId == roleId));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && DisposeContext && Context != null)
                Context.Dispose();
            _disposed = true;
        }

        private IdentityRole FindRole(string roleName)
        {
            var upper = roleName.ToUpper();
            return RoleSet.FirstOrDefault(r => r.Name.ToUpper() == upper);
        }

        private void SaveChanges()
        {
            if (AutoSaveChanges)
                Context.SaveChanges();
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);
        }
    }
}
