using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using WebBlocker.Shared;

namespace WebBlocker.Persistence
{
    /// <summary>
    /// Owns the service's local SQLite database, including the queries over imported remote events.
    /// </summary>
    public sealed class AccessEventStore
    {
        /// <summary>
        /// Highest schema version Initialize migrates to. It must equal the version set by the last
        /// migration branch in Initialize: raising it without adding a matching branch makes
        /// Initialize reach its no-migration branch and throw for every database at the old top
        /// version.
        /// </summary>
        private const int CurrentSchemaVersion = 6;
        /// <summary>
        /// Retention period for PruneExpiredAccessEvents. It is subtracted from the current UTC
        /// instant to form one cutoff, which applies to both the local AccessEvents table and the
        /// imported RemoteAccessEvents table.
        /// </summary>
        public const int AccessEventRetentionDays = 30;

        /// <summary>
        /// Built once in the constructor and never changed. Every connection the store opens comes
        /// from it, including the source side of BackupTo, so all of them share the same path,
        /// timeout and pooling settings.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Resolves the path, makes sure its folder exists and then runs Initialize. A store that
        /// finished construction therefore has the current schema; otherwise the constructor has
        /// thrown. A relative path is resolved against the process's current directory at the
        /// moment of construction.
        /// </summary>
        public AccessEventStore(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                throw new ArgumentException("A database path is required.", nameof(databasePath));
            }

            // Keeps the absolute form so that later path comparisons, such as the same-file check
            // in BackupTo, compare full paths rather than relative spellings of the same file.
            DatabasePath = Path.GetFullPath(databasePath);
            string directory = Path.GetDirectoryName(DatabasePath);
            // GetDirectoryName returns null for a root path such as a bare drive root. Such a path
            // has no parent folder to create, so it is rejected here rather than failing later
            // inside SQLite.
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentException(
                    "The database path must have a parent directory.", nameof(databasePath));
            }

            // CreateDirectory does nothing when the folder already exists, so reopening an
            // existing store at the same path needs no special case.
            Directory.CreateDirectory(directory);
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder
            {
                DataSource = DatabasePath,
                Version = 3,
                Pooling = false,
                FailIfMissing = false,
                DefaultTimeout = 5
            };
            _connectionString = builder.ConnectionString;
            // Runs every pending migration before the object can be used. Schema errors, including
            // a file from a newer schema, surface as exceptions from this constructor.
            Initialize();
        }

        public string DatabasePath { get; private set; }

        /// <summary>
        /// Copies the database with SQLite's online backup into a temporary file and then moves that
        /// file to the destination.
        /// </summary>
        public void BackupTo(string destinationPath)
        {
            // The destination must be a path where nothing exists yet. It is resolved to absolute
            // form before the checks below, so relative and absolute spellings of the same path
            // compare equal.
            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                throw new ArgumentException("A backup destination path is required.", nameof(destinationPath));
            }

            string fullDestination = Path.GetFullPath(destinationPath);
            // The case-insensitive comparison follows Windows file-name rules, so two paths
            // differing only in letter case count as the same file. Backing up onto the live
            // database itself is refused.
            if (string.Equals(DatabasePath, fullDestination, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("The backup destination must differ from the source database.");
            }
            // Nothing is overwritten, not even a folder of that name. File.Move below would also
            // fail if a file appeared at the destination after this check.
            if (File.Exists(fullDestination) || Directory.Exists(fullDestination))
            {
                throw new IOException("The backup destination already exists.");
            }

            // Same root-path rule as the constructor: a destination with no parent folder is
            // rejected before anything is created on disk.
            string directory = Path.GetDirectoryName(fullDestination);
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentException(
                    "The backup destination must have a parent directory.", nameof(destinationPath));
            }
            Directory.CreateDirectory(directory);

            // The temporary file sits next to the destination, so the final File.Move is a rename
            // inside one folder. The random suffix keeps two concurrent backups to the same
            // destination from writing into the same temporary file, and the final name only ever
            // points at a finished copy.
            string temporaryPath = fullDestination + ".tmp-" + Guid.NewGuid().ToString("N");
            // Same settings as the main builder; FailIfMissing set to false makes SQLite create
            // the temporary file when the destination connection opens.
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder
            {
                DataSource = temporaryPath,
                Version = 3,
                Pooling = false,
                FailIfMissing = false,
                DefaultTimeout = 5
            };

            try
            {
                using (SQLiteConnection source = OpenConnection())
                using (SQLiteConnection destination = new SQLiteConnection(builder.ConnectionString))
                {
                    destination.Open();
                    // Copies the main database of the source into the main database of the
                    // temporary file. The -1 page count copies all pages in one step, the null
                    // callback reports no progress, and 0 is the retry wait.
                    source.BackupDatabase(destination, "main", "main", -1, null, 0);
                }
                // Runs only after the using block has disposed both connections, because Windows
                // will not move a file that another handle still holds open. If something appeared
                // at the destination after the earlier check, File.Move throws and the catch below
                // removes the temporary file.
                File.Move(temporaryPath, fullDestination);
            }
            catch
            {
                // Any failure, whether opening, copying or moving, deletes the partial temporary
                // file when it exists and rethrows the original exception unchanged, so the caller
                // never sees the cleanup instead of the cause.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
                throw;
            }
        }

        /// <summary>
        /// Deletes local access events strictly older than the cutoff and returns how many rows
        /// went. UTC values in round-trip "o" format all have the same width and end in Z, so
        /// SQLite's text comparison orders them the same as time. Example: a cutoff of
        /// 12:00:00.0000000Z deletes an event at 11:59:59.9999999Z but keeps one at exactly
        /// 12:00:00.0000000Z.
        /// </summary>
        public int PruneAccessEventsBefore(DateTime occurredBeforeUtc)
        {
            // Local or unspecified values would format with an offset or without the Z suffix, and
            // such text does not compare correctly against stored UTC strings, so only Utc kind is
            // accepted.
            if (occurredBeforeUtc.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("The retention cutoff must be UTC.", nameof(occurredBeforeUtc));
            }

            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            using (SQLiteCommand command = CreateCommand(
                connection,
                transaction,
                "DELETE FROM AccessEvents WHERE OccurredAtUtc < @cutoffUtc;"))
            {
                AddParameter(command, "@cutoffUtc", occurredBeforeUtc.ToString("o", CultureInfo.InvariantCulture));
                // ExecuteNonQuery reports the number of deleted rows; the count is taken before
                // the commit and returned only if the commit succeeds.
                int removed = command.ExecuteNonQuery();
                transaction.Commit();
                return removed;
            }
        }

        /// <summary>
        /// Applies the retention period to both event tables and returns the sum of removed rows.
        /// The cutoff is an exact instant, not a calendar day: for a current time T it is T minus
        /// 30 days to the tick, and anything stored before that instant is removed.
        /// </summary>
        public int PruneExpiredAccessEvents(DateTime utcNow)
        {
            if (utcNow.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("The current time must be UTC.", nameof(utcNow));
            }

            DateTime cutoff = utcNow.AddDays(-AccessEventRetentionDays);
            // The local delete commits in its own transaction inside PruneAccessEventsBefore
            // before the remote delete starts. If the remote delete throws, the local deletion
            // stays committed and no count is returned.
            int removed = PruneAccessEventsBefore(cutoff);

            // Imported remote events share the same retention period.
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            using (SQLiteCommand command = CreateCommand(
                connection,
                transaction,
                "DELETE FROM RemoteAccessEvents WHERE OccurredAtUtc < @cutoffUtc;"))
            {
                // Uses the same cutoff value as the local delete, so both tables are trimmed at
                // the same instant.
                AddParameter(command, "@cutoffUtc", cutoff.ToString("o", CultureInfo.InvariantCulture));
                // Added to the local count, so the return value is the combined total of rows
                // removed from both tables.
                removed += command.ExecuteNonQuery();
                transaction.Commit();
            }

            return removed;
        }

        /// <summary>
        /// Saves a complete policy atomically as a new version.
        /// </summary>
        public long SavePolicy(AccessPolicy policy)
        {
            if (policy == null)
            {
                throw new ArgumentNullException(nameof(policy));
            }

            // Every rewrite of the current tables and every new history row happen in this one
            // transaction. If any insert fails, for example on a duplicate domain rule, disposing
            // the uncommitted transaction rolls all of it back and the previous policy and version
            // stay in place.
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                long version = SavePolicyInTransaction(connection, transaction, policy);
                // The version number is returned only after the commit succeeds, so a caller never
                // holds a number that was rolled back.
                transaction.Commit();
                return version;
            }
        }

        /// <summary>
        /// Returns one page of saved versions, newest first, each with its mode, save time and rule
        /// count. Example: pageNumber 3 with pageSize 20 skips the 40 newest versions and returns
        /// up to the next 20; a page past the end returns an empty list rather than throwing.
        /// </summary>
        public IList<PolicyHistoryEntry> QueryPolicyHistory(int pageNumber, int pageSize)
        {
            if (pageNumber < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(pageNumber));
            }
            // Page size is capped at 100 here, while the access-event query allows up to 500.
            if (pageSize < 1 || pageSize > 100)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(pageSize), "Policy history page size must be between 1 and 100.");
            }

            // checked makes an offset beyond int range throw OverflowException instead of wrapping
            // to a negative value. Example: int.MaxValue pages of 100 overflows; page 5 of 100
            // gives offset 400.
            int offset = checked((pageNumber - 1) * pageSize);
            List<PolicyHistoryEntry> entries = new List<PolicyHistoryEntry>();

            // The LEFT JOIN keeps versions that have no rules, and COUNT(R.RuleId) counts only
            // matched rows, so such a version reports 0 rules; COUNT(*) would report 1 for it
            // because the unmatched row still exists.
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteCommand command = CreateCommand(
                connection,
                null,
                "SELECT V.Version, V.Mode, V.UpdatedAtUtc, COUNT(R.RuleId) FROM PolicyVersions V "
                + "LEFT JOIN PolicyVersionRules R ON R.Version = V.Version "
                + "GROUP BY V.Version, V.Mode, V.UpdatedAtUtc ORDER BY V.Version DESC "
                + "LIMIT @pageSize OFFSET @offset;"))
            {
                AddParameter(command, "@pageSize", pageSize);
                AddParameter(command, "@offset", offset);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Only 0 and 1 map to AccessMode here. Any other stored value stops the
                        // whole read with InvalidDataException rather than being cast to an
                        // undefined enum value.
                        int mode = reader.GetInt32(1);
                        if (mode != 0 && mode != 1)
                        {
                            throw new InvalidDataException("The database contains an unsupported historical policy mode.");
                        }
                        DateTime versionTime;
                        // RoundtripKind restores the Kind from the text itself, so only strings
                        // ending in Z come back as Utc; a stored value with an offset or without a
                        // suffix is rejected as invalid.
                        if (!DateTime.TryParseExact(
                                reader.GetString(2),
                                "o",
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.RoundtripKind,
                                out versionTime)
                            || versionTime.Kind != DateTimeKind.Utc)
                        {
                            throw new InvalidDataException("The database contains an invalid policy history timestamp.");
                        }
                        entries.Add(new PolicyHistoryEntry(
                            reader.GetInt64(0),
                            (AccessMode)mode,
                            versionTime,
                            reader.GetInt32(3)));
                    }
                }
            }

            // The caller receives a read-only wrapper over the list, so it cannot add or remove
            // entries.
            return entries.AsReadOnly();
        }

        /// <summary>
        /// Copies a saved version into a new version at the top of the history rather than
        /// rewinding the counter. Example: with current version 7, restoring version 3 writes
        /// version 8 whose mode, rules and categories equal version 3, and returns 8; version 3
        /// itself stays unchanged in the history.
        /// </summary>
        public long RestorePolicy(long historicalVersion)
        {
            if (historicalVersion < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(historicalVersion));
            }

            // Reading the historical rows and saving the copy share one transaction, so the
            // restored copy and its new version number commit together or not at all.
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                AccessMode mode;
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "SELECT Mode FROM PolicyVersions WHERE Version = @version;"))
                {
                    AddParameter(command, "@version", historicalVersion);
                    object modeValue = command.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches, so an unknown version number
                    // ends in KeyNotFoundException before anything is written.
                    if (modeValue == null || modeValue == DBNull.Value)
                    {
                        throw new KeyNotFoundException("The requested policy version does not exist.");
                    }
                    // Convert accepts whatever integer type the scalar comes back as; the same
                    // 0-or-1 rule as the history query then guards the enum cast.
                    int storedMode = Convert.ToInt32(modeValue, CultureInfo.InvariantCulture);
                    if (storedMode != 0 && storedMode != 1)
                    {
                        throw new InvalidDataException("The database contains an unsupported historical policy mode.");
                    }
                    mode = (AccessMode)storedMode;
                }

                // Passing the version makes each loader read its PolicyVersion table filtered to
                // that version instead of the current table, and passing the transaction runs
                // those reads inside this transaction.
                IList<TimedAccessCategory> timedCategories = LoadTimedAccessCategories(
                    connection, historicalVersion, transaction);
                IList<TimedAccessRule> timedRules = LoadTimedAccessRules(
                    connection, historicalVersion, transaction);
                IList<CategoryConfig> categories = LoadBlockedCategories(
                    connection, historicalVersion, transaction);
                IList<CategoryRule> categoryRules = LoadBlockedCategoryRules(
                    connection, historicalVersion, transaction);

                List<DomainRule> rules = new List<DomainRule>();
                // ORDER BY Ordinal returns the rules in the order they had in the saved list,
                // which is the order SavePolicyInTransaction stored as each rule's index.
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "SELECT RuleId, Domain, IncludeSubdomains, IsEnabled FROM PolicyVersionRules "
                    + "WHERE Version = @version ORDER BY Ordinal;"))
                {
                    AddParameter(command, "@version", historicalVersion);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Guid id;
                            // Rule IDs are stored as "D" strings; a value that does not parse
                            // stops the restore with InvalidDataException before anything is
                            // written.
                            if (!Guid.TryParse(reader.GetString(0), out id))
                            {
                                throw new InvalidDataException("The database contains an invalid historical rule ID.");
                            }
                            try
                            {
                                rules.Add(new DomainRule(
                                    id,
                                    reader.GetString(1),
                                    reader.GetInt32(2) != 0,
                                    reader.GetInt32(3) != 0));
                            }
                            catch (ArgumentException exception)
                            {
                                // Validation errors thrown by the DomainRule constructor are
                                // rewrapped as InvalidDataException with the original as inner
                                // exception, so callers see corrupt storage rather than a bad
                                // argument of their own.
                                throw new InvalidDataException(
                                    "The database contains an invalid historical rule.", exception);
                            }
                        }
                    }
                }

                // The rebuilt policy takes the same path as SavePolicy: the current tables are
                // cleared and refilled, and a new version row is appended. The historical rows
                // read above are unaffected because only current tables are deleted.
                long restoredVersion = SavePolicyInTransaction(
                    connection,
                    transaction,
                    new AccessPolicy(
                        mode,
                        rules,
                        timedCategories,
                        timedRules,
                        categories,
                        categoryRules));
                transaction.Commit();
                return restoredVersion;
            }
        }

        /// <summary>
        /// Toggles IsEnabled on blocked categories that already exist in the current table, matched
        /// by name. No new version is written: the PolicyVersion tables and the version number in
        /// Policies stay as they are. Because the loop runs in one transaction committed after it,
        /// any error leaves every category unchanged.
        /// </summary>
        public void UpdateCategoryState(IEnumerable<CategoryConfig> categories)
        {
            if (categories == null)
            {
                throw new ArgumentNullException(nameof(categories));
            }

            // OrdinalIgnoreCase mirrors the NOCASE collation on BlockedCategories.Name for ASCII
            // names, so two entries differing only in letter case are a duplicate here, just as
            // both would update the same row.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                foreach (CategoryConfig category in categories)
                {
                    // A null entry throws part way through the loop; updates already made are
                    // discarded when the uncommitted transaction is disposed.
                    if (category == null)
                    {
                        throw new ArgumentException(
                            "A category state update cannot contain a null category.", nameof(categories));
                    }
                    if (!names.Add(category.Name))
                    {
                        throw new ArgumentException(
                            "Category names must be unique.", nameof(categories));
                    }

                    // COLLATE NOCASE in the WHERE clause lets a name that differs only in letter
                    // case from the stored one still match its row.
                    using (SQLiteCommand command = CreateCommand(
                        connection,
                        transaction,
                        "UPDATE BlockedCategories SET IsEnabled = @isEnabled WHERE Name = @name COLLATE NOCASE;"))
                    {
                        AddParameter(command, "@isEnabled", category.IsEnabled ? 1 : 0);
                        AddParameter(command, "@name", category.Name);
                        // Zero changed rows means the name is not in the current table; the
                        // exception aborts the whole batch, including earlier successful updates.
                        if (command.ExecuteNonQuery() == 0)
                        {
                            throw new InvalidDataException(
                                "The category '" + category.Name
                                + "' is not present in the stored policy. Import the lists and save the policy first.");
                        }
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Reads the current policy and its version number. Returns false with a null snapshot when
        /// no policy has been saved, which is the state of a newly created database.
        /// </summary>
        public bool TryLoadPolicy(out PolicySnapshot snapshot)
        {
            using (SQLiteConnection connection = OpenConnection())
            {
                AccessMode mode;
                long version;
                using (SQLiteCommand command = CreateCommand(
                    connection, null, "SELECT Mode, Version FROM Policies WHERE PolicyId = 1;"))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    // Policies holds at most one row because its key is checked to equal 1, so a
                    // single Read decides whether a policy exists.
                    if (!reader.Read())
                    {
                        snapshot = null;
                        return false;
                    }
                    int modeValue = reader.GetInt32(0);
                    // Same 0-or-1 guard as the history readers before casting to AccessMode.
                    if (modeValue != 0 && modeValue != 1)
                    {
                        throw new InvalidDataException("The database contains an unsupported access policy mode.");
                    }
                    mode = (AccessMode)modeValue;
                    version = reader.GetInt64(1);
                }

                // With no version argument the loaders read the current tables. Rules come back in
                // insertion order, while timed and blocked categories come back sorted by name,
                // not in the order of the saved list.
                IList<TimedAccessCategory> timedCategories = LoadTimedAccessCategories(connection);
                IList<TimedAccessRule> timedRules = LoadTimedAccessRules(connection);
                IList<CategoryConfig> categories = LoadBlockedCategories(connection);
                IList<CategoryRule> categoryRules = LoadBlockedCategoryRules(connection);
                IList<DomainRule> rules = LoadCurrentRules(connection, null);
                // The snapshot pairs the rebuilt policy with the version read from Policies, the
                // same number SavePolicy last returned.
                snapshot = new PolicySnapshot(
                    new AccessPolicy(
                        mode,
                        rules,
                        timedCategories,
                        timedRules,
                        categories,
                        categoryRules),
                    version);
                return true;
            }
        }

        /// <summary>
        /// Starts or joins this category's local-date timed window atomically. The expiry is the earlier
        /// of the next local midnight and timeLimitMinutes after the first allowed request of the day.
        /// If the timer has already ended, the result is denied and the window stays ended.
        /// Transaction-level serialization and the unique (category, local day) key make concurrent
        /// first requests converge to one persisted expiry.
        /// </summary>
        public TimedAccessWindow AuthorizeTimedAccess(TimedAccessCategory category, DateTime localNow)
        {
            // The other guards cover the clock value; this one keeps a null category from reaching
            // the name and limit reads below.
            if (category == null)
            {
                throw new ArgumentNullException(nameof(category));
            }
            // The date key and the midnight limit come from the machine's time zone, so a UTC or
            // unspecified value would pick the wrong calendar day near midnight and is rejected.
            if (localNow.Kind != DateTimeKind.Local)
            {
                throw new ArgumentException("The timed-access clock value must be local time.", nameof(localNow));
            }

            // SQLite stores and compares UTC instants. We compute the local calendar key and exact
            // midnight-to-midnight expiry using the operating system's local clock and time-zone ruleset.
            string localDate = localNow.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Converted with the local zone. This instant is the window start if this call creates
            // the row, and also the current moment compared with the stored expiry at the end.
            DateTime startedAtUtc = localNow.ToUniversalTime();
            // Tomorrow's date is taken as an unspecified clock time and converted with the local
            // zone, so a day that is 23 or 25 hours long because of daylight saving still ends at
            // the real local midnight. ConvertTimeToUtc throws ArgumentException if that midnight
            // does not exist in the local zone.
            DateTime nextMidnightUtc = TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(localNow.Date.AddDays(1), DateTimeKind.Unspecified),
                TimeZoneInfo.Local);
            // Example: a 120-minute limit with the first request at local 22:30 proposes 00:30
            // tomorrow, which is past midnight, so the expiry is clamped to midnight and the
            // window lasts 90 minutes. With the first request at 09:00 the expiry stays at 11:00.
            DateTime proposedExpiryUtc = startedAtUtc.AddMinutes(category.TimeLimitMinutes);
            if (proposedExpiryUtc > nextMidnightUtc)
            {
                proposedExpiryUtc = nextMidnightUtc;
            }

            DateTime expiresAtUtc;
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                // INSERT OR IGNORE writes a row only when none exists for this category and local
                // date. Later calls that day keep the first call's start and expiry, so the limit
                // counts from the first request and a changed TimeLimitMinutes only applies from
                // the next local day.
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "INSERT OR IGNORE INTO TimedAccessWindows (Category, LocalDate, StartedAtUtc, ExpiresAtUtc) "
                    + "VALUES (@category, @localDate, @startedAtUtc, @expiresAtUtc);"))
                {
                    AddParameter(command, "@category", category.Name);
                    AddParameter(command, "@localDate", localDate);
                    AddParameter(command, "@startedAtUtc", startedAtUtc.ToString("o", CultureInfo.InvariantCulture));
                    AddParameter(command, "@expiresAtUtc", proposedExpiryUtc.ToString("o", CultureInfo.InvariantCulture));
                    command.ExecuteNonQuery();
                }

                // Reads back whichever row exists, whether just inserted or left from an earlier
                // call; the Category comparison uses the column's NOCASE collation.
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "SELECT ExpiresAtUtc FROM TimedAccessWindows "
                    + "WHERE Category = @category AND LocalDate = @localDate;"))
                {
                    AddParameter(command, "@category", category.Name);
                    AddParameter(command, "@localDate", localDate);
                    object value = command.ExecuteScalar();
                    // Finding no row straight after the insert means the stored data is
                    // inconsistent, and that is reported as InvalidDataException.
                    if (value == null || value == DBNull.Value)
                    {
                        throw new InvalidDataException("The timed-access window could not be loaded after it was created.");
                    }
                    // The stored expiry must parse back as a Utc round-trip value; anything else
                    // is treated as corrupt.
                    if (!DateTime.TryParseExact(
                            Convert.ToString(value, CultureInfo.InvariantCulture),
                            "o",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind,
                            out expiresAtUtc)
                        || expiresAtUtc.Kind != DateTimeKind.Utc)
                    {
                        throw new InvalidDataException("The database contains an invalid timed-access expiry.");
                    }
                }

                // Committed only after the expiry has been read and validated, so a failure leaves
                // no new window row behind.
                transaction.Commit();
            }

            // Active means the current instant is strictly before the expiry. Example: with an
            // expiry of 11:00, a call at 10:59 is active and a call at exactly 11:00 is not. A
            // call after local midnight falls on a new date key and creates a new window.
            bool isActive = startedAtUtc < expiresAtUtc;
            return new TimedAccessWindow(category.Name, expiresAtUtc, isActive);
        }

        /// <summary>
        /// Stores one local event and returns true only when a row was inserted. OR IGNORE makes a
        /// repeated EventId return false without an error; under SQLite's conflict rules it also
        /// skips a row that breaks a NOT NULL or CHECK constraint, such as a port outside 1 to
        /// 65535, returning false as well.
        /// </summary>
        public bool RecordAccessEvent(ProxyAccessEvent accessEvent)
        {
            if (accessEvent == null)
            {
                throw new ArgumentNullException(nameof(accessEvent));
            }

            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteCommand command = CreateCommand(
                connection,
                null,
                "INSERT OR IGNORE INTO AccessEvents (EventId, OccurredAtUtc, Domain, Method, Result, "
                + "MatchedRuleId, PolicyVersion, RequestedUrl, DestinationPort) VALUES (@eventId, "
                + "@occurredAtUtc, @domain, @method, @result, @matchedRuleId, @policyVersion, "
                + "@requestedUrl, @destinationPort);"))
            {
                // IDs are written as "D" strings. QueryAccessEvents parses that form back and
                // UpdateAccessEventResult matches on it as text, so changing the format here would
                // break both.
                AddParameter(command, "@eventId", accessEvent.EventId.ToString("D"));
                // Written as round-trip text. QueryAccessEvents later rejects any stored timestamp
                // whose text does not parse back as Utc, and the range filters compare this text
                // directly.
                AddParameter(command, "@occurredAtUtc", accessEvent.OccurredAtUtc.ToString("o", CultureInfo.InvariantCulture));
                AddParameter(command, "@domain", accessEvent.Domain);
                AddParameter(command, "@method", accessEvent.Method);
                AddParameter(command, "@result", (int)accessEvent.Result);
                // A missing rule ID is stored as SQL NULL. The (object) cast gives both branches
                // of the conditional one type so the string and DBNull can be mixed.
                AddParameter(command, "@matchedRuleId", accessEvent.MatchedRuleId.HasValue
                    ? (object)accessEvent.MatchedRuleId.Value.ToString("D")
                    : DBNull.Value);
                AddParameter(command, "@policyVersion", accessEvent.PolicyVersion);
                // A null URL becomes DBNull, so the column holds SQL NULL rather than an empty
                // string.
                AddParameter(command, "@requestedUrl", accessEvent.RequestedUrl ?? (object)DBNull.Value);
                AddParameter(command, "@destinationPort", accessEvent.DestinationPort.HasValue
                    ? (object)accessEvent.DestinationPort.Value
                    : DBNull.Value);
                // One changed row means a new event; zero means it was ignored.
                return command.ExecuteNonQuery() == 1;
            }
        }

        /// <summary>
        /// Changes the stored result of one existing event. EventId is the primary key, so at most
        /// one row can match; zero rows means the event was never recorded or has since been
        /// pruned, and that throws.
        /// </summary>
        public void UpdateAccessEventResult(Guid eventId, ProxyAccessResult result)
        {
            if (eventId == Guid.Empty)
            {
                throw new ArgumentException("An event ID is required.", nameof(eventId));
            }
            // Uses the same known-result check that QueryAccessEvents applies when reading rows
            // back, so an update cannot store a value the readers would reject.
            if (!ProxyAccessEvent.IsKnownResult(result))
            {
                throw new ArgumentOutOfRangeException(nameof(result));
            }

            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteCommand command = CreateCommand(
                connection,
                null,
                "UPDATE AccessEvents SET Result = @result WHERE EventId = @eventId;"))
            {
                AddParameter(command, "@result", (int)result);
                AddParameter(command, "@eventId", eventId.ToString("D"));
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException("The access event could not be updated because it does not exist.");
                }
            }
        }

        /// <summary>
        /// Newest-first query with no lower time bound; forwards to the fuller overloads.
        /// </summary>
        public AccessEventPage QueryAccessEvents(
            bool onlyBlocked,
            string domainContains,
            int pageNumber,
            int pageSize)
        {
            return QueryAccessEvents(onlyBlocked, domainContains, pageNumber, pageSize, null);
        }

        /// <summary>
        /// Newest-first query with an optional lower time bound.
        /// </summary>
        public AccessEventPage QueryAccessEvents(
            bool onlyBlocked,
            string domainContains,
            int pageNumber,
            int pageSize,
            DateTime? sinceUtc)
        {
            return QueryAccessEvents(onlyBlocked, domainContains, pageNumber, pageSize, sinceUtc, false);
        }

        /// <summary>
        /// Same as the five-argument variant plus chronological direction. Pagination, total, and the
        /// since window stay authoritative on the service; only the row order differs.
        /// </summary>
        public AccessEventPage QueryAccessEvents(
            bool onlyBlocked,
            string domainContains,
            int pageNumber,
            int pageSize,
            DateTime? sinceUtc,
            bool ascending)
        {
            if (pageNumber < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(pageNumber));
            }
            // Page size is capped at 500, the same cap used for remote-event queries.
            if (pageSize < 1 || pageSize > 500)
            {
                throw new ArgumentOutOfRangeException(nameof(pageSize), "Page size must be between 1 and 500.");
            }

            // A since value must be Utc so that its "o" text compares correctly with the stored
            // UTC strings.
            if (sinceUtc.HasValue && sinceUtc.Value.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("The since timestamp must be UTC.", nameof(sinceUtc));
            }

            // Starting with "1 = 1" lets each optional filter be appended as an AND fragment
            // without tracking whether it is the first. Only fixed fragments are concatenated; the
            // caller's values reach SQL as parameters.
            string where = " WHERE 1 = 1 ";
            // Blocked means any result other than the value bound as @allowedResult.
            // BindQueryParameters adds that parameter under the same condition, so this fragment
            // and the binding must change together.
            if (onlyBlocked)
            {
                where += " AND Result <> @allowedResult ";
            }
            // Strictly after the bound, so passing the timestamp of the last event already seen
            // returns only later ones. The comparison is on text, valid because both sides are UTC
            // "o" strings.
            if (sinceUtc.HasValue)
            {
                where += " AND OccurredAtUtc > @sinceUtc ";
            }

            // A null, empty or whitespace-only search means no domain filter; otherwise the text
            // is trimmed and lowercased before escaping.
            string normalizedSearch = string.IsNullOrWhiteSpace(domainContains)
                ? null
                : domainContains.Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(normalizedSearch))
            {
                where += " AND Domain LIKE @domain ESCAPE '\\' ";
                // Backslash is escaped first so that the backslashes added for % and _ are not
                // doubled afterwards. Example: a_b% becomes a\_b\%, and BindQueryParameters wraps
                // it to %a\_b\%%, which matches that literal text anywhere in Domain.
                normalizedSearch = normalizedSearch
                    .Replace("\\", "\\\\")
                    .Replace("%", "\\%")
                    .Replace("_", "\\_");
            }

            using (SQLiteConnection connection = OpenConnection())
            {
                long totalCount;
                using (SQLiteCommand countCommand = CreateCommand(
                    connection,
                    null,
                    "SELECT COUNT(*) FROM AccessEvents" + where + ";"))
                {
                    // The count uses the identical WHERE clause and parameters, so totalCount is
                    // the number of rows matching the filters, not the size of the table.
                    BindQueryParameters(countCommand, onlyBlocked, normalizedSearch);
                    BindSinceParameter(countCommand, sinceUtc);
                    totalCount = Convert.ToInt64(countCommand.ExecuteScalar(), CultureInfo.InvariantCulture);
                }

                List<ProxyAccessEvent> items = new List<ProxyAccessEvent>();
                // Same overflow guard as the policy history: an offset beyond int range throws
                // instead of wrapping.
                int offset = checked((pageNumber - 1) * pageSize);
                // Ties on OccurredAtUtc are broken by EventId in the same direction, so events
                // sharing a timestamp keep one fixed order and do not repeat or vanish across
                // pages.
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    null,
                    "SELECT EventId, OccurredAtUtc, Domain, Method, Result, MatchedRuleId, "
                    + "PolicyVersion, RequestedUrl, DestinationPort FROM AccessEvents"
                    + where
                    + (ascending
                        ? " ORDER BY OccurredAtUtc ASC, EventId ASC "
                        : " ORDER BY OccurredAtUtc DESC, EventId DESC ")
                    + "LIMIT @pageSize OFFSET @offset;"))
                {
                    BindQueryParameters(command, onlyBlocked, normalizedSearch);
                    BindSinceParameter(command, sinceUtc);
                    AddParameter(command, "@pageSize", pageSize);
                    AddParameter(command, "@offset", offset);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Guid eventId;
                            // Every row is validated as it is read; one bad row throws and no page
                            // is returned.
                            if (!Guid.TryParse(reader.GetString(0), out eventId))
                            {
                                throw new InvalidDataException("The database contains an invalid access event ID.");
                            }

                            Guid? matchedRuleId = null;
                            // MatchedRuleId is nullable; only a non-null value is parsed, and it
                            // must be a valid GUID.
                            if (!reader.IsDBNull(5))
                            {
                                Guid parsedRuleId;
                                if (!Guid.TryParse(reader.GetString(5), out parsedRuleId))
                                {
                                    throw new InvalidDataException("The database contains an invalid matched rule ID.");
                                }
                                matchedRuleId = parsedRuleId;
                            }

                            DateTime occurredAtUtc;
                            if (!DateTime.TryParseExact(
                                    reader.GetString(1),
                                    "o",
                                    CultureInfo.InvariantCulture,
                                    DateTimeStyles.RoundtripKind,
                                    out occurredAtUtc) || occurredAtUtc.Kind != DateTimeKind.Utc)
                            {
                                throw new InvalidDataException("The database contains an invalid UTC event timestamp.");
                            }

                            int result = reader.GetInt32(4);
                            // Casting any int to the enum is legal in C#, so validation follows
                            // the cast and an unknown value stops the read.
                            if (!ProxyAccessEvent.IsKnownResult((ProxyAccessResult)result))
                            {
                                throw new InvalidDataException("The database contains an unsupported access result.");
                            }

                            // The URL and port columns are nullable and come back as null when
                            // unset.
                            items.Add(new ProxyAccessEvent(
                                eventId,
                                occurredAtUtc,
                                reader.GetString(2),
                                reader.GetString(3),
                                (ProxyAccessResult)result,
                                matchedRuleId,
                                reader.GetInt64(6),
                                reader.IsDBNull(7) ? null : reader.GetString(7),
                                reader.IsDBNull(8) ? (int?)null : reader.GetInt32(8)));
                        }
                    }
                }

                // The page pairs the read-only list of rows with the filtered total, letting
                // callers compute the number of pages.
                return new AccessEventPage(
                    new ReadOnlyCollection<ProxyAccessEvent>(items),
                    totalCount);
            }
        }

        /// <summary>
        /// Writes a policy as the next version inside the caller's transaction; the caller must
        /// commit. Steps: compute the version, upsert the Policies row, clear the current tables,
        /// add the history header, then insert each collection into both its current table and its
        /// history table.
        /// </summary>
        private static long SavePolicyInTransaction(
            SQLiteConnection connection,
            SQLiteTransaction transaction,
            AccessPolicy policy)
        {
            long version;
            using (SQLiteCommand command = CreateCommand(
                connection, transaction, "SELECT Version FROM Policies WHERE PolicyId = 1;"))
            {
                object value = command.ExecuteScalar();
                // With no Policies row the first version is 1; otherwise it is one more than the
                // current version, with checked making an overflow throw. Example: current version
                // 7 gives 8.
                version = value == null || value == DBNull.Value
                    ? 1
                    : checked(Convert.ToInt64(value, CultureInfo.InvariantCulture) + 1);
            }

            // One timestamp serves both the Policies row and the PolicyVersions row, so both show
            // the same save time.
            string updatedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // INSERT OR REPLACE keeps exactly one row, PolicyId 1, whose CHECK allows no other
            // key.
            using (SQLiteCommand command = CreateCommand(
                connection,
                transaction,
                "INSERT OR REPLACE INTO Policies (PolicyId, Mode, Version, UpdatedAtUtc) "
                + "VALUES (1, @mode, @version, @updatedAtUtc);"))
            {
                AddParameter(command, "@mode", (int)policy.Mode);
                AddParameter(command, "@version", version);
                AddParameter(command, "@updatedAtUtc", updatedAtUtc);
                command.ExecuteNonQuery();
            }

            // The current rules are replaced wholesale; history keeps older versions, so nothing
            // is lost from the version list.
            using (SQLiteCommand command = CreateCommand(connection, transaction, "DELETE FROM Rules;"))
            {
                command.ExecuteNonQuery();
            }
            // Rules are deleted before their categories because TimedAccessRules.Category
            // references TimedAccessCategories with foreign keys enabled; deleting categories
            // first would violate that constraint.
            using (SQLiteCommand command = CreateCommand(
                connection, transaction,
                "DELETE FROM TimedAccessRules; DELETE FROM TimedAccessCategories;"))
            {
                command.ExecuteNonQuery();
            }
            // Same order as for timed access: the rules that reference BlockedCategories must go
            // before the categories.
            using (SQLiteCommand command = CreateCommand(
                connection,
                transaction,
                "DELETE FROM BlockedCategoryRules; DELETE FROM BlockedCategories;"))
            {
                command.ExecuteNonQuery();
            }

            // The history header must exist before any PolicyVersion row, because their Version
            // columns reference PolicyVersions.
            using (SQLiteCommand command = CreateCommand(
                connection,
                transaction,
                "INSERT INTO PolicyVersions (Version, Mode, UpdatedAtUtc) VALUES (@version, @mode, @updatedAtUtc);"))
            {
                AddParameter(command, "@version", version);
                AddParameter(command, "@mode", (int)policy.Mode);
                AddParameter(command, "@updatedAtUtc", updatedAtUtc);
                command.ExecuteNonQuery();
            }

            // The list index is stored as Ordinal in history. The current table has no ordinal;
            // rows inserted in list order get increasing rowids, and LoadCurrentRules orders by
            // rowid. A duplicate domain with the same subdomain flag breaks a UNIQUE constraint
            // and rolls back the whole save.
            for (int ordinal = 0; ordinal < policy.Rules.Count; ordinal++)
            {
                DomainRule rule = policy.Rules[ordinal];
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "INSERT INTO Rules (RuleId, Domain, IncludeSubdomains, IsEnabled) "
                    + "VALUES (@ruleId, @domain, @includeSubdomains, @isEnabled);"))
                {
                    AddParameter(command, "@ruleId", rule.Id.ToString("D"));
                    AddParameter(command, "@domain", rule.Domain);
                    AddParameter(command, "@includeSubdomains", rule.IncludeSubdomains ? 1 : 0);
                    AddParameter(command, "@isEnabled", rule.IsEnabled ? 1 : 0);
                    command.ExecuteNonQuery();
                }

                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "INSERT INTO PolicyVersionRules (Version, RuleId, Domain, IncludeSubdomains, "
                    + "IsEnabled, Ordinal) VALUES (@version, @ruleId, @domain, @includeSubdomains, "
                    + "@isEnabled, @ordinal);"))
                {
                    AddParameter(command, "@version", version);
                    AddParameter(command, "@ruleId", rule.Id.ToString("D"));
                    AddParameter(command, "@domain", rule.Domain);
                    AddParameter(command, "@includeSubdomains", rule.IncludeSubdomains ? 1 : 0);
                    AddParameter(command, "@isEnabled", rule.IsEnabled ? 1 : 0);
                    AddParameter(command, "@ordinal", ordinal);
                    command.ExecuteNonQuery();
                }
            }

            // Timed categories are inserted before timed rules so that the foreign key from
            // TimedAccessRules.Category finds its parent row. Neither table keeps an ordinal for
            // categories, so they are read back sorted by name.
            for (int ordinal = 0; ordinal < policy.TimedAccessCategories.Count; ordinal++)
            {
                TimedAccessCategory category = policy.TimedAccessCategories[ordinal];
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "INSERT INTO TimedAccessCategories (Name, TimeLimitMinutes) VALUES (@name, @minutes);"))
                {
                    AddParameter(command, "@name", category.Name);
                    AddParameter(command, "@minutes", category.TimeLimitMinutes);
                    command.ExecuteNonQuery();
                }
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "INSERT INTO PolicyVersionTimedAccessCategories "
                    + "(Version, Name, TimeLimitMinutes) VALUES (@version, @name, @minutes);"))
                {
                    AddParameter(command, "@version", version);
                    AddParameter(command, "@name", category.Name);
                    AddParameter(command, "@minutes", category.TimeLimitMinutes);
                    command.ExecuteNonQuery();
                }
            }

            // Each timed rule is written to the current table and to history with its list index
            // as Ordinal.
            for (int ordinal = 0; ordinal < policy.TimedAccessRules.Count; ordinal++)
            {
                TimedAccessRule rule = policy.TimedAccessRules[ordinal];
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "INSERT INTO TimedAccessRules (RuleId, Domain, IncludeSubdomains, Category, IsEnabled) "
                    + "VALUES (@ruleId, @domain, @includeSubdomains, @category, @isEnabled);"))
                {
                    AddParameter(command, "@ruleId", rule.Id.ToString("D"));
                    AddParameter(command, "@domain", rule.Domain);
                    AddParameter(command, "@includeSubdomains", rule.IncludeSubdomains ? 1 : 0);
                    AddParameter(command, "@category", rule.Category);
                    AddParameter(command, "@isEnabled", rule.IsEnabled ? 1 : 0);
                    command.ExecuteNonQuery();
                }
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "INSERT INTO PolicyVersionTimedAccessRules (Version, RuleId, Domain, "
                    + "IncludeSubdomains, Category, IsEnabled, Ordinal) VALUES (@version, @ruleId, "
                    + "@domain, @includeSubdomains, @category, @isEnabled, @ordinal);"))
                {
                    AddParameter(command, "@version", version);
                    AddParameter(command, "@ruleId", rule.Id.ToString("D"));
                    AddParameter(command, "@domain", rule.Domain);
                    AddParameter(command, "@includeSubdomains", rule.IncludeSubdomains ? 1 : 0);
                    AddParameter(command, "@category", rule.Category);
                    AddParameter(command, "@isEnabled", rule.IsEnabled ? 1 : 0);
                    AddParameter(command, "@ordinal", ordinal);
                    command.ExecuteNonQuery();
                }
            }

            // Blocked categories go in before blocked-category rules for the same foreign-key
            // reason. A null SourceName is stored as SQL NULL.
            for (int ordinal = 0; ordinal < policy.Categories.Count; ordinal++)
            {
                CategoryConfig category = policy.Categories[ordinal];
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "INSERT INTO BlockedCategories (Name, SourceName, IsEnabled) "
                    + "VALUES (@name, @sourceName, @isEnabled);"))
                {
                    AddParameter(command, "@name", category.Name);
                    AddParameter(command, "@sourceName", category.SourceName ?? (object)DBNull.Value);
                    AddParameter(command, "@isEnabled", category.IsEnabled ? 1 : 0);
                    command.ExecuteNonQuery();
                }
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "INSERT INTO PolicyVersionBlockedCategories "
                    + "(Version, Name, SourceName, IsEnabled) VALUES (@version, @name, @sourceName, @isEnabled);"))
                {
                    AddParameter(command, "@version", version);
                    AddParameter(command, "@name", category.Name);
                    AddParameter(command, "@sourceName", category.SourceName ?? (object)DBNull.Value);
                    AddParameter(command, "@isEnabled", category.IsEnabled ? 1 : 0);
                    command.ExecuteNonQuery();
                }
            }

            // Blocked-category rules carry Ordinal in both the current and history tables, while
            // readers of the current table order by rowid.
            for (int ordinal = 0; ordinal < policy.CategoryRules.Count; ordinal++)
            {
                CategoryRule rule = policy.CategoryRules[ordinal];
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "INSERT INTO BlockedCategoryRules (RuleId, Category, Domain, IncludeSubdomains, "
                    + "IsEnabled, Ordinal) VALUES (@ruleId, @category, @domain, @includeSubdomains, "
                    + "@isEnabled, @ordinal);"))
                {
                    AddParameter(command, "@ruleId", rule.Id.ToString("D"));
                    AddParameter(command, "@category", rule.Category);
                    AddParameter(command, "@domain", rule.Domain);
                    AddParameter(command, "@includeSubdomains", rule.IncludeSubdomains ? 1 : 0);
                    AddParameter(command, "@isEnabled", rule.IsEnabled ? 1 : 0);
                    AddParameter(command, "@ordinal", ordinal);
                    command.ExecuteNonQuery();
                }
                using (SQLiteCommand command = CreateCommand(
                    connection,
                    transaction,
                    "INSERT INTO PolicyVersionBlockedCategoryRules (Version, RuleId, Category, Domain, "
                    + "IncludeSubdomains, IsEnabled, Ordinal) VALUES (@version, @ruleId, @category, "
                    + "@domain, @includeSubdomains, @isEnabled, @ordinal);"))
                {
                    AddParameter(command, "@version", version);
                    AddParameter(command, "@ruleId", rule.Id.ToString("D"));
                    AddParameter(command, "@category", rule.Category);
                    AddParameter(command, "@domain", rule.Domain);
                    AddParameter(command, "@includeSubdomains", rule.IncludeSubdomains ? 1 : 0);
                    AddParameter(command, "@isEnabled", rule.IsEnabled ? 1 : 0);
                    AddParameter(command, "@ordinal", ordinal);
                    command.ExecuteNonQuery();
                }
            }

            return version;
        }

        /// <summary>
        /// Reads the current table when historicalVersion is null, else the history table filtered
        /// to that version. The table name is one of two literals chosen here. Rows are sorted by
        /// name, case-insensitively, so the saved list order is not kept.
        /// </summary>
        private static IList<TimedAccessCategory> LoadTimedAccessCategories(
            SQLiteConnection connection, long? historicalVersion = null, SQLiteTransaction transaction = null)
        {
            List<TimedAccessCategory> results = new List<TimedAccessCategory>();
            string tableName = historicalVersion.HasValue ? "PolicyVersionTimedAccessCategories"
                : "TimedAccessCategories";
            string whereClause = historicalVersion.HasValue ? " WHERE Version = @version" : string.Empty;
            using (SQLiteCommand command = CreateCommand(
                connection, transaction,
                "SELECT Name, TimeLimitMinutes FROM " + tableName + whereClause
                + " ORDER BY Name COLLATE NOCASE;"))
            {
                if (historicalVersion.HasValue)
                {
                    AddParameter(command, "@version", historicalVersion.Value);
                }
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        try
                        {
                            // Constructor validation errors become InvalidDataException so callers
                            // see corrupt storage rather than a bad argument.
                            results.Add(new TimedAccessCategory(reader.GetString(0), reader.GetInt32(1)));
                        }
                        catch (ArgumentException exception)
                        {
                            throw new InvalidDataException(
                                "The database contains an invalid timed-access category.", exception);
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Current rows are ordered by rowid and history rows by Ordinal; both reproduce the order
        /// of the saved list.
        /// </summary>
        private static IList<TimedAccessRule> LoadTimedAccessRules(
            SQLiteConnection connection, long? historicalVersion = null, SQLiteTransaction transaction = null)
        {
            List<TimedAccessRule> results = new List<TimedAccessRule>();
            string tableName = historicalVersion.HasValue ? "PolicyVersionTimedAccessRules" : "TimedAccessRules";
            string whereClause = historicalVersion.HasValue ? " WHERE Version = @version" : string.Empty;
            using (SQLiteCommand command = CreateCommand(
                connection, transaction,
                "SELECT RuleId, Domain, IncludeSubdomains, Category, IsEnabled FROM " + tableName + whereClause
                + (historicalVersion.HasValue ? " ORDER BY Ordinal;" : " ORDER BY rowid;")))
            {
                if (historicalVersion.HasValue)
                {
                    AddParameter(command, "@version", historicalVersion.Value);
                }
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Guid id;
                        // A rule ID that is not a valid GUID stops the load with
                        // InvalidDataException.
                        if (!Guid.TryParse(reader.GetString(0), out id))
                        {
                            throw new InvalidDataException("The database contains an invalid timed-access rule ID.");
                        }
                        try
                        {
                            results.Add(new TimedAccessRule(
                                id, reader.GetString(1), reader.GetInt32(2) != 0, reader.GetString(3),
                                reader.GetInt32(4) != 0));
                        }
                        catch (ArgumentException exception)
                        {
                            throw new InvalidDataException(
                                "The database contains an invalid timed-access rule.", exception);
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Reads only the current Rules table. Because SavePolicyInTransaction empties it and
        /// reinserts in list order, rowid order reproduces the policy's rule order.
        /// </summary>
        private static IList<DomainRule> LoadCurrentRules(
            SQLiteConnection connection, SQLiteTransaction transaction)
        {
            List<DomainRule> rules = new List<DomainRule>();
            using (SQLiteCommand command = CreateCommand(
                connection,
                transaction,
                "SELECT RuleId, Domain, IncludeSubdomains, IsEnabled FROM Rules ORDER BY rowid;"))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    Guid id;
                    if (!Guid.TryParse(reader.GetString(0), out id))
                    {
                        throw new InvalidDataException("The database contains an invalid rule ID.");
                    }
                    try
                    {
                        rules.Add(new DomainRule(
                            id,
                            reader.GetString(1),
                            reader.GetInt32(2) != 0,
                            reader.GetInt32(3) != 0));
                    }
                    catch (ArgumentException exception)
                    {
                        throw new InvalidDataException("The database contains an invalid domain rule.", exception);
                    }
                }
            }

            return rules;
        }

        /// <summary>
        /// Same current-or-history switch as the other loaders; a NULL SourceName comes back as
        /// null.
        /// </summary>
        private static IList<CategoryConfig> LoadBlockedCategories(
            SQLiteConnection connection, long? historicalVersion = null, SQLiteTransaction transaction = null)
        {
            List<CategoryConfig> results = new List<CategoryConfig>();
            string tableName = historicalVersion.HasValue ? "PolicyVersionBlockedCategories" : "BlockedCategories";
            string whereClause = historicalVersion.HasValue ? " WHERE Version = @version" : string.Empty;
            using (SQLiteCommand command = CreateCommand(
                connection, transaction,
                "SELECT Name, IsEnabled, SourceName FROM " + tableName + whereClause
                + " ORDER BY Name COLLATE NOCASE;"))
            {
                if (historicalVersion.HasValue)
                {
                    AddParameter(command, "@version", historicalVersion.Value);
                }
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        try
                        {
                            results.Add(new CategoryConfig(
                                reader.GetString(0),
                                reader.IsDBNull(2) ? null : reader.GetString(2),
                                reader.GetInt32(1) != 0));
                        }
                        catch (ArgumentException exception)
                        {
                            throw new InvalidDataException(
                                "The database contains an invalid blocked-content category.", exception);
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Current rows are ordered by rowid and history rows by Ordinal, both reflecting the saved
        /// list order.
        /// </summary>
        private static IList<CategoryRule> LoadBlockedCategoryRules(
            SQLiteConnection connection, long? historicalVersion = null, SQLiteTransaction transaction = null)
        {
            List<CategoryRule> results = new List<CategoryRule>();
            string tableName = historicalVersion.HasValue ? "PolicyVersionBlockedCategoryRules"
                : "BlockedCategoryRules";
            string whereClause = historicalVersion.HasValue ? " WHERE Version = @version" : string.Empty;
            string orderClause = historicalVersion.HasValue ? " ORDER BY Ordinal;" : " ORDER BY rowid;";
            using (SQLiteCommand command = CreateCommand(
                connection, transaction,
                "SELECT RuleId, Category, Domain, IncludeSubdomains, IsEnabled FROM " + tableName
                + whereClause + orderClause))
            {
                if (historicalVersion.HasValue)
                {
                    AddParameter(command, "@version", historicalVersion.Value);
                }
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Guid id;
                        if (!Guid.TryParse(reader.GetString(0), out id))
                        {
                            throw new InvalidDataException("The database contains an invalid category rule ID.");
                        }
                        try
                        {
                            results.Add(new CategoryRule(
                                id, reader.GetString(1), reader.GetString(2), reader.GetInt32(3) != 0,
                                reader.GetInt32(4) != 0));
                        }
                        catch (ArgumentException exception)
                        {
                            throw new InvalidDataException("The database contains an invalid category rule.", exception);
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Atomically imports remote events. Events already seen for the device are left untouched so
        /// retried polls are idempotent.
        /// </summary>
        public int ImportRemoteEvents(string deviceId, IEnumerable<RemoteAccessEvent> events)
        {
            // Both the device ID and the event list must be present before a transaction is
            // opened.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentException("A device id is required.", nameof(deviceId));
            }
            if (events == null)
            {
                throw new ArgumentNullException(nameof(events));
            }

            // Counts only rows actually inserted, so events already stored do not add to the
            // total.
            int imported = 0;
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            using (SQLiteCommand command = CreateCommand(
                connection,
                transaction,
                "INSERT OR IGNORE INTO RemoteAccessEvents (DeviceId, EventId, OccurredAtUtc, Domain, "
                + "Method, Result, RequestedUrl, DestinationPort, ReceivedAtUtc) VALUES (@deviceId, "
                + "@eventId, @occurredAtUtc, @domain, @method, @result, @requestedUrl, @destinationPort, "
                + "@receivedAtUtc);"))
            {
                // Taken once before the loop, so every event in one batch gets the same received
                // time.
                string receivedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                foreach (RemoteAccessEvent evt in events)
                {
                    // Null entries are skipped and do not fail the batch.
                    if (evt == null)
                    {
                        continue;
                    }
                    // The device comparison ignores letter case. A mismatch throws, and disposing
                    // the uncommitted transaction discards the rows already inserted from this
                    // batch.
                    if (!string.Equals(evt.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException(
                            "Every event must belong to the device that is being imported.", nameof(events));
                    }

                    // One command is reused for the whole batch; clearing its parameters first
                    // keeps the previous event's values from lingering.
                    command.Parameters.Clear();
                    AddParameter(command, "@deviceId", evt.DeviceId);
                    AddParameter(command, "@eventId", evt.EventId.ToString("D"));
                    AddParameter(command, "@occurredAtUtc", evt.OccurredAtUtc.ToString("o", CultureInfo.InvariantCulture));
                    AddParameter(command, "@domain", evt.Domain);
                    AddParameter(command, "@method", evt.Method);
                    AddParameter(command, "@result", (int)evt.Result);
                    AddParameter(command, "@requestedUrl", evt.RequestedUrl ?? (object)DBNull.Value);
                    AddParameter(command, "@destinationPort", evt.DestinationPort.HasValue
                        ? (object)evt.DestinationPort.Value
                        : DBNull.Value);
                    AddParameter(command, "@receivedAtUtc", receivedAtUtc);
                    // Adds 1 for a new row and 0 when the DeviceId and EventId pair already
                    // exists, because OR IGNORE skips the primary-key conflict.
                    imported += command.ExecuteNonQuery();
                }

                // Nothing from the batch is visible to other connections until this commit.
                transaction.Commit();
            }

            return imported;
        }

        /// <summary>
        /// Lists a device's imported events newest-first, bounded independently of how many events the
        /// agent previously shipped.
        /// </summary>
        public IList<RemoteAccessEvent> QueryRemoteEvents(string deviceId, int limit)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentException("A device id is required.", nameof(deviceId));
            }
            // The result size is capped at 500 rows per call.
            if (limit < 1 || limit > 500)
            {
                throw new ArgumentOutOfRangeException(nameof(limit), "The limit must be between 1 and 500.");
            }

            List<RemoteAccessEvent> results = new List<RemoteAccessEvent>();
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteCommand command = CreateCommand(
                connection,
                null,
                "SELECT DeviceId, EventId, OccurredAtUtc, Domain, Method, Result, RequestedUrl, "
                + "DestinationPort FROM RemoteAccessEvents WHERE DeviceId = @deviceId "
                + "ORDER BY OccurredAtUtc DESC, EventId DESC LIMIT @limit;"))
            {
                // The ID is trimmed before matching. DeviceId has no NOCASE collation, so the
                // match in SQL is case-sensitive.
                AddParameter(command, "@deviceId", deviceId.Trim());
                AddParameter(command, "@limit", limit);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Guid eventId;
                        // Rows are validated as they are read; one bad row throws and nothing is
                        // returned.
                        if (!Guid.TryParse(reader.GetString(1), out eventId))
                        {
                            throw new InvalidDataException("The database contains an invalid remote event ID.");
                        }

                        DateTime occurredAtUtc;
                        if (!DateTime.TryParseExact(
                                reader.GetString(2),
                                "o",
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.RoundtripKind,
                                out occurredAtUtc) || occurredAtUtc.Kind != DateTimeKind.Utc)
                        {
                            throw new InvalidDataException("The database contains an invalid remote event timestamp.");
                        }

                        int result = reader.GetInt32(5);
                        // Same known-result check as local events, applied after the cast.
                        if (!ProxyAccessEvent.IsKnownResult((ProxyAccessResult)result))
                        {
                            throw new InvalidDataException("The database contains an unsupported remote access result.");
                        }

                        results.Add(new RemoteAccessEvent(
                            reader.GetString(0),
                            eventId,
                            occurredAtUtc,
                            reader.GetString(3),
                            reader.GetString(4),
                            (ProxyAccessResult)result,
                            reader.IsDBNull(6) ? null : reader.GetString(6),
                            reader.IsDBNull(7) ? (int?)null : reader.GetInt32(7)));
                    }
                }
            }

            return results.AsReadOnly();
        }

        /// <summary>
        /// Counts every stored event for the trimmed device ID, regardless of the limit used by
        /// QueryRemoteEvents.
        /// </summary>
        public long CountRemoteEvents(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentException("A device id is required.", nameof(deviceId));
            }

            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteCommand command = CreateCommand(
                connection,
                null,
                "SELECT COUNT(*) FROM RemoteAccessEvents WHERE DeviceId = @deviceId;"))
            {
                AddParameter(command, "@deviceId", deviceId.Trim());
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Brings the file to CurrentSchemaVersion. SQLite's user_version holds the schema version;
        /// a newly created file reports 0 and runs every step from the first.
        /// </summary>
        private void Initialize()
        {
            using (SQLiteConnection connection = OpenConnection())
            {
                int version;
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA user_version;";
                    version = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    // A file from a newer schema is refused rather than used with tables this code
                    // does not know.
                    if (version > CurrentSchemaVersion)
                    {
                        throw new InvalidDataException(
                            "The database schema is newer than this application supports.");
                    }
                    // An up-to-date file returns before any transaction is opened.
                    if (version == CurrentSchemaVersion)
                    {
                        return;
                    }
                }

                // All steps run in one transaction. A failure at any step rolls back every step,
                // including the user_version writes, leaving the file at the version read above.
                using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    while (version < CurrentSchemaVersion)
                    {
                        // From 0: creates the base tables for the policy, its rules and local
                        // events.
                        if (version == 0)
                        {
                            using (SQLiteCommand command = CreateCommand(
                                connection,
                                transaction,
                                "CREATE TABLE Policies (PolicyId INTEGER NOT NULL PRIMARY KEY CHECK "
                                + "(PolicyId = 1), Mode INTEGER NOT NULL CHECK (Mode IN (0, 1)), "
                                + "Version INTEGER NOT NULL CHECK (Version >= 1), UpdatedAtUtc TEXT NOT NULL);"
                                + "CREATE TABLE Rules (RuleId TEXT NOT NULL PRIMARY KEY, Domain TEXT NOT NULL, "
                                + "IncludeSubdomains INTEGER NOT NULL CHECK (IncludeSubdomains IN (0, 1)), "
                                + "IsEnabled INTEGER NOT NULL CHECK (IsEnabled IN (0, 1)), "
                                + "UNIQUE (Domain, IncludeSubdomains));"
                                + "CREATE TABLE AccessEvents (EventId TEXT NOT NULL PRIMARY KEY, "
                                + "OccurredAtUtc TEXT NOT NULL, Domain TEXT NOT NULL, Method TEXT NOT NULL, "
                                + "Result INTEGER NOT NULL CHECK (Result IN (0, 1, 2)), MatchedRuleId TEXT NULL, "
                                + "PolicyVersion INTEGER NOT NULL CHECK (PolicyVersion >= 1));"
                                + "CREATE INDEX IX_AccessEvents_OccurredAtUtc ON AccessEvents "
                                + "(OccurredAtUtc DESC, EventId DESC);"
                                + "CREATE INDEX IX_AccessEvents_Domain ON AccessEvents (Domain);"))
                            {
                                command.ExecuteNonQuery();
                            }
                            version = 1;
                        }
                        else if (version == 1)
                        {
                            // From 1: creates the history tables and seeds them with the current
                            // policy, using each rule's rowid as its Ordinal so the original order
                            // is kept. With no saved policy both copies insert nothing.
                            using (SQLiteCommand command = CreateCommand(
                                connection,
                                transaction,
                                "CREATE TABLE PolicyVersions (Version INTEGER NOT NULL PRIMARY KEY CHECK "
                                + "(Version >= 1), Mode INTEGER NOT NULL CHECK (Mode IN (0, 1)), "
                                + "UpdatedAtUtc TEXT NOT NULL);"
                                + "CREATE TABLE PolicyVersionRules (Version INTEGER NOT NULL, RuleId TEXT NOT NULL, "
                                + "Domain TEXT NOT NULL, IncludeSubdomains INTEGER NOT NULL CHECK "
                                + "(IncludeSubdomains IN (0, 1)), IsEnabled INTEGER NOT NULL CHECK "
                                + "(IsEnabled IN (0, 1)), Ordinal INTEGER NOT NULL CHECK (Ordinal >= 0), "
                                + "PRIMARY KEY (Version, RuleId), UNIQUE (Version, Ordinal), "
                                + "UNIQUE (Version, Domain, IncludeSubdomains), FOREIGN KEY (Version) "
                                + "REFERENCES PolicyVersions (Version) ON DELETE CASCADE);"
                                + "INSERT INTO PolicyVersions (Version, Mode, UpdatedAtUtc) SELECT Version, Mode, "
                                + "UpdatedAtUtc FROM Policies WHERE PolicyId = 1;"
                                + "INSERT INTO PolicyVersionRules (Version, RuleId, Domain, IncludeSubdomains, "
                                + "IsEnabled, Ordinal) SELECT P.Version, R.RuleId, R.Domain, R.IncludeSubdomains, "
                                + "R.IsEnabled, R.rowid FROM Policies P CROSS JOIN Rules R WHERE P.PolicyId = 1 "
                                + "ORDER BY R.rowid;"))
                            {
                                command.ExecuteNonQuery();
                            }
                            version = 2;
                        }
                        else if (version == 2)
                        {
                            // From 2: SQLite cannot change a CHECK constraint in place, so
                            // AccessEvents is renamed, recreated with the wider Result check,
                            // refilled and the old copy dropped. Its indexes move with the renamed
                            // table and are dropped with it, which frees their names for the
                            // CREATE INDEX statements. Timed-access tables are added too.
                            using (SQLiteCommand command = CreateCommand(
                                connection,
                                transaction,
                                "ALTER TABLE AccessEvents RENAME TO AccessEventsV2;"
                                + "CREATE TABLE AccessEvents (EventId TEXT NOT NULL PRIMARY KEY, "
                                + "OccurredAtUtc TEXT NOT NULL, Domain TEXT NOT NULL, Method TEXT NOT NULL, "
                                + "Result INTEGER NOT NULL CHECK (Result IN (0, 1, 2, 3)), MatchedRuleId "
                                + "TEXT NULL, PolicyVersion INTEGER NOT NULL CHECK (PolicyVersion >= 1));"
                                + "INSERT INTO AccessEvents (EventId, OccurredAtUtc, Domain, Method, Result, "
                                + "MatchedRuleId, PolicyVersion) SELECT EventId, OccurredAtUtc, Domain, Method, "
                                + "Result, MatchedRuleId, PolicyVersion FROM AccessEventsV2;"
                                + "DROP TABLE AccessEventsV2;"
                                + "CREATE INDEX IX_AccessEvents_OccurredAtUtc ON AccessEvents "
                                + "(OccurredAtUtc DESC, EventId DESC);"
                                + "CREATE INDEX IX_AccessEvents_Domain ON AccessEvents (Domain);"
                                + "CREATE TABLE TimedAccessCategories (Name TEXT NOT NULL PRIMARY KEY "
                                + "COLLATE NOCASE, TimeLimitMinutes INTEGER NOT NULL CHECK "
                                + "(TimeLimitMinutes BETWEEN 1 AND 1440));"
                                + "CREATE TABLE TimedAccessRules (RuleId TEXT NOT NULL PRIMARY KEY, "
                                + "Domain TEXT NOT NULL, IncludeSubdomains INTEGER NOT NULL CHECK "
                                + "(IncludeSubdomains IN (0, 1)), Category TEXT NOT NULL COLLATE NOCASE, "
                                + "IsEnabled INTEGER NOT NULL CHECK (IsEnabled IN (0, 1)), "
                                + "UNIQUE (Domain, IncludeSubdomains), FOREIGN KEY (Category) REFERENCES "
                                + "TimedAccessCategories (Name));"
                                + "CREATE TABLE PolicyVersionTimedAccessCategories (Version INTEGER NOT NULL, "
                                + "Name TEXT NOT NULL COLLATE NOCASE, TimeLimitMinutes INTEGER NOT NULL CHECK "
                                + "(TimeLimitMinutes BETWEEN 1 AND 1440), PRIMARY KEY (Version, Name), "
                                + "FOREIGN KEY (Version) REFERENCES PolicyVersions (Version) ON DELETE CASCADE);"
                                + "CREATE TABLE PolicyVersionTimedAccessRules (Version INTEGER NOT NULL, "
                                + "RuleId TEXT NOT NULL, Domain TEXT NOT NULL, IncludeSubdomains INTEGER NOT NULL "
                                + "CHECK (IncludeSubdomains IN (0, 1)), Category TEXT NOT NULL COLLATE NOCASE, "
                                + "IsEnabled INTEGER NOT NULL CHECK (IsEnabled IN (0, 1)), Ordinal INTEGER NOT NULL "
                                + "CHECK (Ordinal >= 0), PRIMARY KEY (Version, RuleId), UNIQUE (Version, Ordinal), "
                                + "UNIQUE (Version, Domain, IncludeSubdomains), FOREIGN KEY (Version) REFERENCES "
                                + "PolicyVersions (Version) ON DELETE CASCADE);"
                                + "CREATE TABLE TimedAccessWindows (Category TEXT NOT NULL COLLATE NOCASE, "
                                + "LocalDate TEXT NOT NULL, StartedAtUtc TEXT NOT NULL, ExpiresAtUtc TEXT NOT NULL, "
                                + "PRIMARY KEY (Category, LocalDate));"))
                            {
                                command.ExecuteNonQuery();
                            }
                            version = 3;
                        }
                        else if (version == 3)
                        {
                            // From 3: adds two nullable columns; existing rows get NULL in both.
                            using (SQLiteCommand command = CreateCommand(
                                connection,
                                transaction,
                                "ALTER TABLE AccessEvents ADD COLUMN RequestedUrl TEXT NULL;"
                                + "ALTER TABLE AccessEvents ADD COLUMN DestinationPort INTEGER NULL "
                                + "CHECK (DestinationPort IS NULL OR DestinationPort BETWEEN 1 AND 65535);"))
                            {
                                command.ExecuteNonQuery();
                            }
                            version = 4;
                        }
                        else if (version == 4)
                        {
                            // From 4: rebuilds AccessEvents again to allow Result 4, this time
                            // copying the two new columns, and adds the blocked-category tables.
                            using (SQLiteCommand command = CreateCommand(
                                connection,
                                transaction,
                                "ALTER TABLE AccessEvents RENAME TO AccessEventsV4;"
                                + "CREATE TABLE AccessEvents (EventId TEXT NOT NULL PRIMARY KEY, "
                                + "OccurredAtUtc TEXT NOT NULL, Domain TEXT NOT NULL, Method TEXT NOT NULL, "
                                + "Result INTEGER NOT NULL CHECK (Result IN (0, 1, 2, 3, 4)), MatchedRuleId "
                                + "TEXT NULL, PolicyVersion INTEGER NOT NULL CHECK (PolicyVersion >= 1), "
                                + "RequestedUrl TEXT NULL, DestinationPort INTEGER NULL CHECK "
                                + "(DestinationPort IS NULL OR DestinationPort BETWEEN 1 AND 65535));"
                                + "INSERT INTO AccessEvents (EventId, OccurredAtUtc, Domain, Method, Result, "
                                + "MatchedRuleId, PolicyVersion, RequestedUrl, DestinationPort) SELECT EventId, "
                                + "OccurredAtUtc, Domain, Method, Result, MatchedRuleId, PolicyVersion, "
                                + "RequestedUrl, DestinationPort FROM AccessEventsV4;"
                                + "DROP TABLE AccessEventsV4;"
                                + "CREATE INDEX IX_AccessEvents_OccurredAtUtc ON AccessEvents "
                                + "(OccurredAtUtc DESC, EventId DESC);"
                                + "CREATE INDEX IX_AccessEvents_Domain ON AccessEvents (Domain);"
                                + "CREATE TABLE BlockedCategories (Name TEXT NOT NULL PRIMARY KEY COLLATE "
                                + "NOCASE, SourceName TEXT NULL, IsEnabled INTEGER NOT NULL CHECK "
                                + "(IsEnabled IN (0, 1)));"
                                + "CREATE TABLE BlockedCategoryRules (RuleId TEXT NOT NULL PRIMARY KEY, "
                                + "Category TEXT NOT NULL COLLATE NOCASE, Domain TEXT NOT NULL, "
                                + "IncludeSubdomains INTEGER NOT NULL CHECK (IncludeSubdomains IN (0, 1)), "
                                + "IsEnabled INTEGER NOT NULL CHECK (IsEnabled IN (0, 1)), Ordinal INTEGER NOT NULL "
                                + "CHECK (Ordinal >= 0), UNIQUE (Domain, IncludeSubdomains), FOREIGN KEY (Category) "
                                + "REFERENCES BlockedCategories (Name));"
                                + "CREATE TABLE PolicyVersionBlockedCategories (Version INTEGER NOT NULL, "
                                + "Name TEXT NOT NULL COLLATE NOCASE, SourceName TEXT NULL, IsEnabled INTEGER "
                                + "NOT NULL CHECK (IsEnabled IN (0, 1)), PRIMARY KEY (Version, Name), FOREIGN KEY "
                                + "(Version) REFERENCES PolicyVersions (Version) ON DELETE CASCADE);"
                                + "CREATE TABLE PolicyVersionBlockedCategoryRules (Version INTEGER NOT NULL, "
                                + "RuleId TEXT NOT NULL, Category TEXT NOT NULL COLLATE NOCASE, Domain TEXT NOT NULL, "
                                + "IncludeSubdomains INTEGER NOT NULL CHECK (IncludeSubdomains IN (0, 1)), "
                                + "IsEnabled INTEGER NOT NULL CHECK (IsEnabled IN (0, 1)), Ordinal INTEGER NOT "
                                + "NULL CHECK (Ordinal >= 0), PRIMARY KEY (Version, RuleId), UNIQUE (Version, "
                                + "Ordinal), UNIQUE (Version, Domain, IncludeSubdomains), FOREIGN KEY (Version) "
                                + "REFERENCES PolicyVersions (Version) ON DELETE CASCADE);"))
                            {
                                command.ExecuteNonQuery();
                            }
                            version = 5;
                        }
                        else if (version == 5)
                        {
                            // From 5: adds imported events. The DeviceId and EventId primary key
                            // is what OR IGNORE in ImportRemoteEvents relies on to skip repeats,
                            // and the index serves the per-device newest-first query.
                            using (SQLiteCommand command = CreateCommand(
                                connection,
                                transaction,
                                "CREATE TABLE RemoteAccessEvents (DeviceId TEXT NOT NULL, EventId TEXT NOT NULL, "
                                + "OccurredAtUtc TEXT NOT NULL, Domain TEXT NOT NULL, Method TEXT NOT NULL, "
                                + "Result INTEGER NOT NULL CHECK (Result IN (0, 1, 2, 3, 4)), "
                                + "RequestedUrl TEXT NULL, DestinationPort INTEGER NULL CHECK (DestinationPort IS "
                                + "NULL OR DestinationPort BETWEEN 1 AND 65535), ReceivedAtUtc TEXT NOT NULL, "
                                + "PRIMARY KEY (DeviceId, EventId));"
                                + "CREATE INDEX IX_RemoteAccessEvents_Device_Time ON RemoteAccessEvents "
                                + "(DeviceId, OccurredAtUtc DESC);"))
                            {
                                command.ExecuteNonQuery();
                            }
                            version = 6;
                        }
                        else
                        {
                            // Versions 0 to 5 have branches and higher values were rejected above,
                            // so only a negative user_version reaches this branch.
                            throw new InvalidDataException(
                                "No migration is available for database schema version " + version + ".");
                        }

                        using (SQLiteCommand command = CreateCommand(
                            connection,
                            transaction,
                            "PRAGMA user_version = " + version.ToString(CultureInfo.InvariantCulture) + ";"))
                        {
                            command.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Pooling is off, so every connection is new and these per-connection settings must be
        /// applied on each open. Foreign keys enforce the category references and cascade rules;
        /// synchronous FULL syncs on each commit; busy_timeout makes a locked database wait up to
        /// 5000 ms before failing.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            SQLiteConnection connection = new SQLiteConnection(_connectionString);
            try
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Set right after opening and before any transaction begins; SQLite ignores a
                    // change to foreign_keys made inside an open transaction.
                    command.CommandText =
                        "PRAGMA foreign_keys = ON; PRAGMA synchronous = FULL; PRAGMA busy_timeout = 5000;";
                    command.ExecuteNonQuery();
                }
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A null transaction runs the command outside any explicit transaction, as the read-only
        /// queries do.
        /// </summary>
        private static SQLiteCommand CreateCommand(
            SQLiteConnection connection,
            SQLiteTransaction transaction,
            string commandText)
        {
            SQLiteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = commandText;
            return command;
        }

        /// <summary>
        /// AddWithValue infers the type from the .NET value: ints and longs bind as integers,
        /// strings as text and DBNull as SQL NULL.
        /// </summary>
        private static void AddParameter(SQLiteCommand command, string name, object value)
        {
            command.Parameters.AddWithValue(name, value);
        }

        private static void BindSinceParameter(SQLiteCommand command, DateTime? sinceUtc)
        {
            if (sinceUtc.HasValue)
            {
                AddParameter(command, "@sinceUtc", sinceUtc.Value.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Must mirror the fragments QueryAccessEvents appends, so each parameter it binds is
        /// exactly one that the WHERE clause uses.
        /// </summary>
        private static void BindQueryParameters(
            SQLiteCommand command, bool onlyBlocked, string normalizedSearch)
        {
            if (onlyBlocked)
            {
                AddParameter(command, "@allowedResult", (int)ProxyAccessResult.AllowedByPolicy);
            }
            if (!string.IsNullOrEmpty(normalizedSearch))
            {
                // The escaped search is wrapped in % signs so it matches anywhere inside Domain.
                AddParameter(command, "@domain", "%" + normalizedSearch + "%");
            }
        }
    }
}
