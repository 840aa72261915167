/*
 * Keeps the app's local SQLite cache: string settings, per-entity reference lists pulled from a
 * server with their last-updated stamps, fleet-group checklists, linehaul jobs and a queue of REST
 * messages waiting to be sent. One connection opened in the constructor is shared by every method,
 * and most of them take the same lock around their reads and writes and report exceptions to
 * Crashes.TrackError instead of throwing. Reference lists are refreshed by deleting an entity's
 * rows, inserting the new set and then upserting its last-updated stamp. Reads return empty
 * strings, empty lists, false or -1 when nothing is stored or an error occurs.
 */
using WelveRio.Misc;
using WelveRio.WebAPI;
using Obdero.ErpShared.Enums.Freight.Manifest;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Storage;
using SQLite;
using WelveRio.MessageQueue;

namespace WelveRio.SQLiteEx;

/// <summary>
/// Wraps a single SQLite connection; the create-table calls in the constructor must run before any
/// other member touches a table.
/// </summary>
public class DataAccess
{
    /// <summary>
    /// Assigned only in the constructor; if opening or table creation throws there, the exception
    /// is reported and the field keeps whatever value it had reached.
    /// </summary>
    private readonly SQLiteConnection _dbConn;
    /// <summary>
    /// Used twice: as the option name under which the encrypted secret is stored, and as the
    /// password handed to Crypto.Encrypt and Crypto.Decrypt.
    /// </summary>
    private const string _CLIENT_SECRET_ENCRYPTION_PASSWORD = "ClientSecret";
    private const string _LOGIN_ACCEPTANCE_STATEMENT_OPTION_NAME = "LoginAcceptanceStatement";
    private const string _LOGOUT_ACCEPTANCE_STATEMENT_OPTION_NAME = "LogoutAcceptanceStatement";
    /// <summary>
    /// A Monitor lock is re-entrant on one thread, so UpdateLinehaulJobs can call
    /// RemoveLinehaulJobs, which takes this same lock again.
    /// </summary>
    private readonly object _syncLockObject = new();

    public DataAccess(IDevice mauiDevice)
    {
        try
        {
            var _dbPath = Path.Combine(FileSystem.AppDataDirectory, "WelveRioSQL.db");
            // In sqlite-net the second argument stores DateTime values as ticks, which is how the
            // last-login times below are written.
            _dbConn = new SQLiteConnection(_dbPath, true);
            // CreateTable creates a missing table and adds any property columns the existing table
            // lacks, so schema growth happens here on every start.
            _dbConn.CreateTable<DBOption>(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex); //ImplicitPK and Index for EntityId column
            _dbConn.CreateTable<DBDataListLastUpdated>();
            _dbConn.CreateTable<DBCannedTextMessage>();
            _dbConn.CreateTable<DBFutileReason>();
            _dbConn.CreateTable<DBNotifyReason>();
            _dbConn.CreateTable<DBRestMessage>(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex); //ImplicitPK and Index for ObjectID column
            _dbConn.CreateTable<DBDriverCheckListItem>();
            _dbConn.CreateTable<DBFreightProduct>();
            _dbConn.CreateTable<DBLastLoginForFleet>();
            _dbConn.CreateTable<DBChecklistItemsLastUpdatedForFleetGroup>();
            _dbConn.CreateTable<DBLinehaulJob>();
            _dbConn.CreateTable<DBLinehaulJobPickupDelivery>();

            // Runs after the checklist table exists, so that rows lacking a FleetGroupId receive
            // one before any query filters on that column.
            UpdateFleetGroupOnExistingChecklistItems();
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.Constructor"));
        }
    }

    /// <summary>
    /// Gives checklist rows with a NULL FleetGroupId the stored current fleet group. Example: with
    /// CurrentFleetGroupId 12, every NULL row becomes 12 and rows that already hold a group are
    /// left alone.
    /// </summary>
    private void UpdateFleetGroupOnExistingChecklistItems()
    {
        // Read before taking the lock; the getter takes the same lock on its own.
        var fleetGroupId = CurrentFleetGroupId;

        // CurrentFleetGroupId returns 0 when no value is stored or it doesn't parse, and in that
        // case nothing is written.
        if (fleetGroupId > 0)
        {
            lock (_syncLockObject)
            {
                var tableName = "FleetGroupChecklistItems";
                var columnName = nameof(DBDriverCheckListItem.FleetGroupId);
                _dbConn.Execute($"UPDATE [{tableName}] SET {columnName} = {fleetGroupId} WHERE {columnName} IS NULL");
            }
        }
    }

    /// <summary>
    /// Empties every cached table, including any queued REST messages that were never sent. From
    /// Options it drops only the rows tied to an entity, such as acceptance statements.
    /// </summary>
    public void ClearLocalDatabaseCache()
    {
        try
        {
            lock (_syncLockObject)
            {
                // Global settings like UniqueUID, BaseURL and PushToken are written with a null
                // EntityId, so this filter keeps them.
                _dbConn.Execute($"DELETE FROM Options WHERE {nameof(DBOption.EntityId)} IS NOT NULL");
                _dbConn.DeleteAll<DBDataListLastUpdated>();
                _dbConn.DeleteAll<DBCannedTextMessage>();
                _dbConn.DeleteAll<DBFutileReason>();
                _dbConn.DeleteAll<DBNotifyReason>();
                _dbConn.DeleteAll<DBRestMessage>();
                _dbConn.DeleteAll<DBDriverCheckListItem>();
                _dbConn.DeleteAll<DBFreightProduct>();
                _dbConn.DeleteAll<DBLastLoginForFleet>();
                _dbConn.DeleteAll<DBChecklistItemsLastUpdatedForFleetGroup>();
                _dbConn.DeleteAll<DBLinehaulJob>();
                _dbConn.DeleteAll<DBLinehaulJobPickupDelivery>();
                //Settings||Options are not cleared
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.ClearLocalDatabaseCache"));
        }
    }

    #region Options

    /// <summary>
    /// Every setting is stored as a string row in Options under the property's name with a null
    /// EntityId; reads give an empty string when no row exists.
    /// </summary>
    public string UniqueUID
    {
        get => QueryOptionValue(nameof(UniqueUID));
        set => WriteOptionValue(nameof(UniqueUID), value);
    }

    public string BaseURL
    {
        get => QueryOptionValue(nameof(BaseURL));
        set => WriteOptionValue(nameof(BaseURL), value);
    }
    public string ErpURL
    {
        get => QueryOptionValue(nameof(ErpURL));
        set => WriteOptionValue(nameof(ErpURL), value);
    }

    /// <summary>
    /// The getter returns "" when the stored value is missing or blank and passes it to
    /// Crypto.Decrypt otherwise. The setter always encrypts, so the value on disk is never the
    /// plain text.
    /// </summary>
    public string ClientSecret
    {
        get
        {
            var encrypted = QueryOptionValue(_CLIENT_SECRET_ENCRYPTION_PASSWORD);
            if (!string.IsNullOrWhiteSpace(encrypted))
            {
                return Crypto.Decrypt(encrypted, _CLIENT_SECRET_ENCRYPTION_PASSWORD);
            }
            return "";
        }
        set
        {
            var encrypted = Crypto.Encrypt(value, _CLIENT_SECRET_ENCRYPTION_PASSWORD);
            WriteOptionValue(_CLIENT_SECRET_ENCRYPTION_PASSWORD, encrypted);
        }
    }
    public bool PushTokenNeedsUpdating
    {
        // A missing row reads as an empty string, which is not "1", so the flag defaults to false.
        get => QueryOptionValue(nameof(PushTokenNeedsUpdating)) == "1"; //Stored as string
        set => WriteOptionValue(nameof(PushTokenNeedsUpdating), value ? "1" : "0"); //Stored as string
    }
    public string PushToken
    {
        get => QueryOptionValue(nameof(PushToken));
        set => WriteOptionValue(nameof(PushToken), value);
    }

    public int CurrentFleetGroupId
    {
        // An empty or unparsable value gives 0. For example, a stored "27" gives 27 and a missing
        // row gives 0.
        get => int.TryParse(QueryOptionValue(nameof(CurrentFleetGroupId)), out int value) ? value : 0;
        set => WriteOptionValue(nameof(CurrentFleetGroupId), value.ToString());
    }

    /// <summary>
    /// Acceptance statements are kept per entity, because the entityId is stored in the option row
    /// and filtered on when reading.
    /// </summary>
    public string GetLoginAcceptanceStatement(int entityId)
    {
        return QueryOptionValue(_LOGIN_ACCEPTANCE_STATEMENT_OPTION_NAME, entityId);
    }

    public void SetLoginAcceptanceStatement(int entityId, string value)
    {
        WriteOptionValue(_LOGIN_ACCEPTANCE_STATEMENT_OPTION_NAME, value, entityId);
    }

    public string GetLogoutAcceptanceStatement(int entityId)
    {
        return QueryOptionValue(_LOGOUT_ACCEPTANCE_STATEMENT_OPTION_NAME, entityId);
    }

    public void SetLogoutAcceptanceStatement(int entityId, string value)
    {
        WriteOptionValue(_LOGOUT_ACCEPTANCE_STATEMENT_OPTION_NAME, value, entityId);
    }

    public int CurrentRunsheetId
    {
        // Follows the same rule as CurrentFleetGroupId: a missing or non-numeric value reads as 0.
        get => int.TryParse(QueryOptionValue(nameof(CurrentRunsheetId)), out int value) ? value : 0;
        set => WriteOptionValue(nameof(CurrentRunsheetId), value.ToString());
    }

    /// <summary>
    /// Shared getter for all options; a missing row and a database error both become string.Empty,
    /// so callers cannot tell the two apart.
    /// </summary>
    private string QueryOptionValue(string name, int? entityId = null)
    {
        try
        {
            lock (_syncLockObject)
            {
                return GetOption(name, entityId)?.Value ?? string.Empty;
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.QueryOptionValue"));
            return string.Empty;
        }
    }

    /// <summary>
    /// Upsert keyed by name and, when given, entityId. It reads the row and then updates or inserts
    /// it under one lock, so two writers cannot both insert the same option.
    /// </summary>
    private void WriteOptionValue(string name, string value, int? entityId = null)
    {
        try
        {
            lock (_syncLockObject)
            {
                // With a null entityId the lookup matches the first row of that name whatever its
                // EntityId, so the update lands on that row.
                var writeExistingOption = GetOption(name, entityId);
                if (writeExistingOption != null)
                {
                    writeExistingOption.Value = value;
                    _dbConn.Update(writeExistingOption);
                }
                else
                {
                    _dbConn.Insert(new DBOption()
                    {
                        Name = name,
                        Value = value,
                        EntityId = entityId,
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.WriteOptionValue"));
        }
    }
    /// <summary>
    /// Called only while the caller holds _syncLockObject. A null entityId adds no EntityId
    /// condition at all; it does not mean "EntityId IS NULL".
    /// </summary>
    private DBOption GetOption(string name, int? entityId = null)
    {
        var query = _dbConn.Table<DBOption>().Where(o => o.Name == name);

        if(entityId is not null)
        {
            query = query.Where(o => o.EntityId == entityId);
        }
        return query.FirstOrDefault();
    }

    #endregion

    #region Last Updated Data from Server
    /// <summary>
    /// Each getter reads the stamp for one list type and entity; -1 means no stamp is stored or the
    /// read failed.
    /// </summary>
    public long GetCannedMessagesLastUpdated(int entityId)
    {
        return GetDataListLastUpdatedValue(LastUpdatedDataList.CannedMessages, entityId);
    }

    public long GetFreightProductLastUpdated(int entityId)
    {
        return GetDataListLastUpdatedValue(LastUpdatedDataList.FreightProducts, entityId);
    }

    public long GetFutileReasonsLastUpdated(int entityId)
    {
        return GetDataListLastUpdatedValue(LastUpdatedDataList.FutileReasons, entityId);
    }

    public long GetDeliveryCodesLastUpdated(int entityId)
    {
        return GetDataListLastUpdatedValue(LastUpdatedDataList.DeliveryCodes, entityId);
    }

    public long GetNotifyReasonsLastUpdated(int entityId)
    {
        return GetDataListLastUpdatedValue(LastUpdatedDataList.NotifyReasons, entityId);
    }
    public long GetDriverAcceptanceStatementsLastUpdated(int entityId)
    {
        return GetDataListLastUpdatedValue(LastUpdatedDataList.DriverAcceptanceStatements, entityId);
    }
    /// <summary>
    /// Only acceptance statements expose a setter; the other list stamps are written by their
    /// Update methods after the data is replaced.
    /// </summary>
    public void SetDriverAcceptanceStatementsLastUpdated(int entityId, long value)
    {
        WriteLastUpdatedValue(_dbConn, LastUpdatedDataList.DriverAcceptanceStatements, entityId, value);
    }

    private long GetDataListLastUpdatedValue(LastUpdatedDataList listType, int entityId)
    {
        try
        {
            lock (_syncLockObject)
            {
                // A missing row gives -1. For example, before the first canned-message sync for
                // entity 3, GetCannedMessagesLastUpdated(3) returns -1.
                return GetDataListLastUpdated(listType, entityId)?.LastUpdated ?? -1;
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.GetDataListLastUpdatedValue"));
            return -1;
        }
    }
    /// <summary>
    /// At most one row per list type and entity is expected, because WriteLastUpdatedValue updates
    /// an existing match rather than inserting another.
    /// </summary>
    private DBDataListLastUpdated GetDataListLastUpdated(LastUpdatedDataList listType, int entityId)
    {
        return _dbConn.Table<DBDataListLastUpdated>().Where(o => o.ListId == listType && o.EntityId == entityId).FirstOrDefault();
    }
    #endregion

    #region Canned Messages
    /// <summary>
    /// Replaces all canned messages for one entity with the DTO's list and then records
    /// dto.LastUpdated for that entity.
    /// </summary>
    public void UpdateCannedTextMessages(VELVATRO.DTO.CannedTextMessages dto, int entityId)
    {
        try
        {
            lock (_syncLockObject)
            {
                //Delete cannedMessages where EntityId=<entityId>
                _dbConn.Execute($"DELETE FROM [CannedTextMessages] WHERE {nameof(DBCannedTextMessage.EntityId)} = {entityId}");

                // The Select is lazy; InsertAll enumerates it, creating one row for each message
                // string.
                var writeDBCannedMessages = dto.CannedMessages.Select(message => new DBCannedTextMessage() { EntityId = entityId, Message = message });
                // sqlite-net runs InsertAll inside a transaction by default. The DELETE above is
                // outside that transaction, so a failed insert leaves the entity with no messages.
                _dbConn.InsertAll(writeDBCannedMessages);
            }
            // Called after the lock block; if the delete or insert threw, control has already
            // jumped to the catch and the stamp stays at its old value.
            WriteLastUpdatedValue(_dbConn, LastUpdatedDataList.CannedMessages, entityId, dto.LastUpdated);
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.UpdateCannedTextMessages"));
        }
    }
    #endregion

    #region Futile Reasons and Delivery Codes
    /// <summary>
    /// Futile reasons and delivery codes share one table, told apart by IsDeliveryCode, and each
    /// set has its own last-updated list type.
    /// </summary>
    public void UpdateFutileReasons(VELVATRO.DTO.FutileReasons dto, int entityId, bool isDeliveryCodes)
    {
        try
        {
            lock (_syncLockObject)
            {
                // Deletes only the rows with this flag, so refreshing delivery codes for entity 5
                // removes rows with EntityId 5 and IsDeliveryCode 1 and leaves that entity's
                // futile reasons in place.
                _dbConn.Execute($"DELETE FROM [FutileReasons] " +
                    $"WHERE {nameof(DBFutileReason.EntityId)} = {entityId} " +
                    $"AND {nameof(DBFutileReason.IsDeliveryCode)} = {(isDeliveryCodes ? 1 : 0)}");

                var writeDBFutileReasons = dto.Reasons.Select(reason => new DBFutileReason()
                {
                    DeliveryCodeId = reason.DeliveryCodeId,
                    EntityId = entityId,
                    Code = reason.Code,
                    Description = reason.Description,
                    DebtorId = reason.DebtorId,
                    IsDeliveryCode = isDeliveryCodes,
                    ReturnOption = (int)reason.ReturnOption
                }).ToList();
                _dbConn.InsertAll(writeDBFutileReasons);
            }
            // Example: isDeliveryCodes true writes the DeliveryCodes stamp, and false writes the
            // FutileReasons stamp, each keyed by entityId.
            WriteLastUpdatedValue(_dbConn, isDeliveryCodes ? LastUpdatedDataList.DeliveryCodes : LastUpdatedDataList.FutileReasons, entityId, dto.LastUpdated);
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.UpdateFutileReasons"));
        }
    }
    #endregion

    #region Freight products
    /// <summary>
    /// Same refresh pattern as the other lists: delete the entity's freight products, insert the
    /// new ones, then store the stamp.
    /// </summary>
    public void UpdateFreightProducts(VELVATRO.DTO.FreightProducts dto, int entityId)
    {
        try
        {
            lock (_syncLockObject)
            {
                _dbConn.Execute($"DELETE FROM [FreightProduct] WHERE {nameof(DBFreightProduct.EntityId)} = {entityId}");

                var writeDbFreightProducts = new List<DBFreightProduct>();
                foreach (var entry in dto.FPS)
                {
                    var writeDBFreightProduct = new DBFreightProduct
                    {
                        FreightProductID = entry.FreightProductID,
                        ParentFreightProductID = entry.ParentFreightProductID,
                        EntityId = entityId,
                        Name = entry.Name
                    };
                    writeDbFreightProducts.Add(writeDBFreightProduct);

                }
                _dbConn.InsertAll(writeDbFreightProducts);
            }
            WriteLastUpdatedValue(_dbConn, LastUpdatedDataList.FreightProducts, entityId, dto.LastUpdated);
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.UpdateFreightProducts"));
        }
    }
    #endregion

    #region Notify reasons
    /// <summary>
    /// Each reason becomes one row holding both flags; GetPickupNotifyReasons and
    /// GetDeliveryNotifyReasons later split them by flag.
    /// </summary>
    public void UpdateNotifyReasons(VELVATRO.DTO.NotifyReasons dto, int entityId)
    {
        try
        {
            lock (_syncLockObject)
            {
                //Delete entries with <entityId>
                _dbConn.Execute($"DELETE FROM [NotifyReasons] WHERE {nameof(DBNotifyReason.EntityId)} = {entityId}");


                var writeDbNotifyReasons = new List<DBNotifyReason>();
                foreach (var reason in dto.Reasons)
                {
                    var writeDBNotifyReason = new DBNotifyReason
                    {
                        EntityId = entityId,
                        Description = reason.Description,
                        DeliveryNotify = reason.DeliveryNotify,
                        PickupNotify = reason.PickupNotify
                    };
                    writeDbNotifyReasons.Add(writeDBNotifyReason);
                }
                _dbConn.InsertAll(writeDbNotifyReasons);
            }
            WriteLastUpdatedValue(_dbConn, LastUpdatedDataList.NotifyReasons, entityId, dto.LastUpdated);
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.UpdateNotifyReasons"));
        }
    }
    #endregion
    #region Driver Check list Items 

    /// <summary>
    /// Checklist items are keyed by fleet group rather than entity, and their stamp goes to a
    /// separate table through WriteChecklistItemsLastUpdatedForFleetGroup.
    /// </summary>
    public void UpdateFleetGroupCheckListItems(VELVATRO.DTO.FleetGroupChecklistItems dto, int fleetGroupId,long checklistLastUpdated)
    {
        try
        {
            lock (_syncLockObject)
            {
                //Delete entries with <fleetGroupId>
                _dbConn.Execute($"DELETE FROM [FleetGroupChecklistItems] WHERE {nameof(DBDriverCheckListItem.FleetGroupId)} = {fleetGroupId}");

                var writeDbCheckListItems = dto.Items.Select(item => new DBDriverCheckListItem
                {
                    FleetGroupId = fleetGroupId,
                    ChecklistItemId = item.ItemId,
                    Description = item.Description,
                    OnLogin = item.OnLogin,
                    OnLogout = item.OnLogout
                });
                _dbConn.InsertAll(writeDbCheckListItems);
            }
            // Reached only when the delete and insert did not throw, so the stored stamp never
            // runs ahead of the items actually saved.
            WriteChecklistItemsLastUpdatedForFleetGroup(fleetGroupId,checklistLastUpdated);
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.UpdateFleetGroupCheckListItems"));
        }
    }

    #endregion

    #region Common database methods
    /// <summary>
    /// Upserts the stamp row for one list type and entity. Callers invoke it outside their own
    /// lock, so it takes the lock itself; every caller shown passes _dbConn.
    /// </summary>
    private void WriteLastUpdatedValue(SQLiteConnection dbConn, LastUpdatedDataList dataList, int entityId, long lastUpdatedValue)
    {
        try
        {
            lock (_syncLockObject)
            {
                //See if existing row already exists with this entityId and typeId
                var existingListLastUpdated = GetDataListLastUpdated(dataList, entityId);
                if (existingListLastUpdated == null)
                {
                    //Create it
                    existingListLastUpdated = new DBDataListLastUpdated()
                    {
                        EntityId = entityId,
                        LastUpdated = lastUpdatedValue,
                        ListId = dataList
                    };
                    dbConn.Insert(existingListLastUpdated);
                }
                else
                {
                    //Update it
                    existingListLastUpdated.LastUpdated = lastUpdatedValue;
                    dbConn.Update(existingListLastUpdated);
                }
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.WriteLastUpdatedValue"));
        }
    }
    #endregion

    #region Last Login Time for fleet
    /// <summary>
    /// Records the current local time as the fleet's last login, updating the existing row or
    /// inserting one. This method takes no lock and has no try/catch, so exceptions reach the
    /// caller.
    /// </summary>
    public void AddLastLoginTimeForFleet(int fleetId)
    {

        var loginFleetEntry = _dbConn.Table<DBLastLoginForFleet>()
            .Where(fl => fleetId == fl.FleetId)
            .FirstOrDefault();

        if (loginFleetEntry == null)
        {
            //In case if the login data doesn't exist
            _dbConn.Insert(new DBLastLoginForFleet
            {
                FleetId = fleetId,
                LastLogin = DateTime.Now
            });
        }
        else
        {
            //Update the row
            loginFleetEntry.LastLogin = DateTime.Now;
            _dbConn.Update(loginFleetEntry);
        }


    }
    /// <summary>
    /// True when the fleet's stored login falls on today's local date. For example, a login at
    /// 23:50 yesterday returns false after midnight.
    /// </summary>
    public bool CheckFleetLastLoginToday(int fleetId)
    {

        if (_dbConn.Table<DBLastLoginForFleet>().Any(fl => fl.FleetId == fleetId && fl.LastLogin.Date == DateTime.Today))
        {
            return true;
        }

        return false;
    }
    #endregion
    #region Last updated timestamp for Checklist groups

    /// <summary>
    /// Inserts the fleet group's checklist stamp when absent, and otherwise writes only when the
    /// value differs, so repeating an unchanged sync issues no UPDATE.
    /// </summary>
    private void WriteChecklistItemsLastUpdatedForFleetGroup(int fleetGroupId, long checklistItemsLastUpdated)
    {
        try
        {
            lock (_syncLockObject)
            {
                //See if existing row already exists with this fleetGroupId
                var existingListLastUpdated = _dbConn.Table<DBChecklistItemsLastUpdatedForFleetGroup>()
                        .Where(fl => fleetGroupId == fl.FleetGroupId)
            .FirstOrDefault();
                if (existingListLastUpdated == null)
                {
                    //Create it
                    existingListLastUpdated = new DBChecklistItemsLastUpdatedForFleetGroup()
                    {
                        FleetGroupId = fleetGroupId,
                        LastUpdatedTimestamp = checklistItemsLastUpdated,
                    };
                    _dbConn.Insert(existingListLastUpdated);
                }
                else if (existingListLastUpdated.LastUpdatedTimestamp != checklistItemsLastUpdated)
                {
                    //Update it if they don't match, only incase if any difference in locally stored and online value.
                    //Its unlikely that the online value gets lower than the stored value.
                    existingListLastUpdated.LastUpdatedTimestamp = checklistItemsLastUpdated;
                    _dbConn.Update(existingListLastUpdated);
                }
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.WriteChecklistItemsLastUpdatedForFleetGroup"));
        }
    }
    /// <summary>
    /// Returns -1 when the fleet group has no stored stamp. Unlike most readers here it takes no
    /// lock and lets exceptions through.
    /// </summary>
    public long GetCheckListItemsLastUpdatedForFleetGroup(int fleetGroupId)
    {
        return _dbConn.Table<DBChecklistItemsLastUpdatedForFleetGroup>()
                        .Where(fl => fleetGroupId == fl.FleetGroupId)
                        .FirstOrDefault()?.LastUpdatedTimestamp ?? -1;
    }
    #endregion

    #region Data request methods
    public List<DBNotifyReason> GetPickupNotifyReasons(int entityId)
    {
        try
        {
            lock (_syncLockObject)
            {
                // Notify reasons are not split by type in storage; this filter returns only the
                // rows flagged for pickups.
                return _dbConn.Table<DBNotifyReason>().Where(r => r.EntityId == entityId && r.PickupNotify == true).ToList();
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.GetPickupNotifyReasons"));
            return new List<DBNotifyReason>();
        }
    }

    public List<DBNotifyReason> GetDeliveryNotifyReasons(int entityId)
    {
        try
        {
            lock (_syncLockObject)
            {
                return _dbConn.Table<DBNotifyReason>().Where(r => r.EntityId == entityId && r.DeliveryNotify == true).ToList();
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.GetDeliveryNotifyReasons"));
            return new List<DBNotifyReason>();
        }
    }

    public List<DBFutileReason> GetConsignmentFutileReasons(int entityId)
    {
        try
        {
            lock (_syncLockObject)
            {
                // Consignment futile reasons are the shared-table rows whose IsDeliveryCode flag
                // is false.
                return _dbConn.Table<DBFutileReason>().Where(fr => fr.EntityId == entityId && fr.IsDeliveryCode == false).ToList();
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.GetConsignmentFutileReasons"));
            return new List<DBFutileReason>();
        }
    }
    /// <summary>
    /// A null or empty debtorIds checks for any delivery code of the entity. Otherwise only codes
    /// whose DebtorId is in the list count; for example, debtorIds {7, 9} is true only if a code
    /// exists for debtor 7 or 9.
    /// </summary>
    public bool CheckForDeliveryCodes(int entityId, IEnumerable<int> debtorIds)
    {
        try
        {
            lock (_syncLockObject)
            {
                var query = GetDBDeliveryCodes(entityId);
                if (debtorIds?.Any() == true)
                {
                    query = query.Where(fr => fr.DebtorId != null && debtorIds.Contains((int)fr.DebtorId));
                }
                return query.Any();
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.CheckForDeliveryCodes"));
            return false;
        }
    }

    /// <summary>
    /// Returns either one debtor's codes or the codes with no debtor, never both together. For
    /// example, debtorId 7 returns only rows with DebtorId 7, and null returns only rows where
    /// DebtorId is NULL.
    /// </summary>
    public List<DBFutileReason> GetDBDeliveryCodes(int entityId, int? debtorId)
    {
        try
        {
            lock (_syncLockObject)
            {
                var query = GetDBDeliveryCodes(entityId);
                query = debtorId.HasValue ? query.Where(fr => fr.DebtorId == debtorId.Value) : query.Where(fr => fr.DebtorId == null);
                return query.ToList();
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.GetDBDeliveryCodes"));
            return new List<DBFutileReason>();
        }
    }
    /// <summary>
    /// Returns a deferred TableQuery; it runs only when the caller enumerates, counts or calls Any
    /// inside its own lock.
    /// </summary>
    TableQuery<DBFutileReason> GetDBDeliveryCodes(int entityId)
    {
        return _dbConn.Table<DBFutileReason>().Where(fr => fr.EntityId == entityId && fr.IsDeliveryCode == true);
    }

    public List<DBCannedTextMessage> GetCannedMessagesList(int entityId)
    {
        try
        {
            lock (_syncLockObject)
            {
                return _dbConn.Table<DBCannedTextMessage>().Where(m => m.EntityId == entityId).ToList();
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.GetCannedMessagesList"));
            return new List<DBCannedTextMessage>();
        }
    }

    public List<DBFreightProduct> GetFreightProductsList(int entityId)
    {
        try
        {
            lock (_syncLockObject)
            {
                return _dbConn.Table<DBFreightProduct>().Where(fp => fp.EntityId == entityId).ToList();
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.GetFreightProductsList"));
            return new List<DBFreightProduct>();
        }
    }

    #endregion

    #region REST Message Queue
    /// <summary>
    /// Counts every queued message, whatever its topic or target API.
    /// </summary>
    private const string _REST_MESSAGE_QUEUE_COUNT_QUERY = "SELECT COUNT(*) FROM [RestMessages]";

    /// <summary>
    /// Runs the count without the lock or a try/catch, so a database error reaches the caller.
    /// </summary>
    public int GetStoredRestMessageCount()
    {
        return _dbConn.ExecuteScalar<int>(_REST_MESSAGE_QUEUE_COUNT_QUERY);
    }

    /// <summary>
    /// Persists one outgoing message so it survives restarts; the HTTP method is stored as its
    /// method string, for example "POST".
    /// </summary>
    public void StoreRestMessage(RestMessage msg)
    {
        try
        {
            lock (_syncLockObject)
            {
                _dbConn.Insert(new DBRestMessage()
                {
                    AuthToken = msg.AuthToken,
                    ObjectId = msg.ObjectId,
                    Topic = msg.Topic,
                    Body = msg.JsonBody,
                    HttpMethod = msg.HttpMethod.Method,
                    SendToErpApi = msg.SendToErpApi
                });
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.StoreRestMessage"));
        }
    }

    /// <summary>
    /// Deletes the queued copy only when exactly one row has the message's ObjectId. With 0 or 2
    /// matches nothing is removed and a debug record is sent instead, for example
    /// "...[ObjectID:abc.2 != 1]...".
    /// </summary>
    public void ConfirmSentMessage(RestMessage msg)
    {
        try
        {
            lock (_syncLockObject)
            {
                var queryCount = _dbConn.ExecuteScalar<int>($"SELECT COUNT(*) FROM [RestMessages] WHERE {nameof(DBRestMessage.ObjectId)} = ?", msg.ObjectId);
                if (queryCount == 1)
                {
                    _dbConn.Execute($"DELETE FROM [RestMessages] WHERE {nameof(DBRestMessage.ObjectId)} = ?", msg.ObjectId);
                }
                else
                {
                    // The topic is cut to at most 256 characters; a shorter topic is used whole
                    // because Math.Min picks its own length.
                    var record = $"{HelperFunctions.GetCallerName()} - [ObjectID:{msg.ObjectId}.{queryCount} != 1] - {msg.Topic[..Math.Min(msg.Topic.Length, 256)]}";
                    RestService.LogDebug(record, msg.AuthToken);
                }
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.ConfirmSentMessage"));
        }
    }

    /// <summary>
    /// Rebuilds RestMessage objects from every queued row using the stored topic, id, token, body,
    /// target flag and method. On error it returns the list as it stood when the exception was
    /// thrown.
    /// </summary>
    public List<RestMessage> LoadStoredMessages()
    {
        var ret = new List<RestMessage>();
        try
        {
            lock (_syncLockObject)
            {
                var l = _dbConn.Query<DBRestMessage>("SELECT * FROM [RestMessages]");
                ret.AddRange(l.Select(sqlRow => RestMessage.CreateMessage(sqlRow.Topic, sqlRow.ObjectId, sqlRow.AuthToken, sqlRow.Body, true, true, sqlRow.SendToErpApi, sqlRow.HttpMethod)));
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.LoadStoredMessages"));
        }
        return ret;
    }
    #endregion

    #region Driver CheckList Items
    /// <summary>
    /// Returns 0 when the query fails, the same value as when no items match.
    /// </summary>
    public int GetDriverChecklistItemsCount(ChecklistType type, int fleetGroupId)
    {
        var ret = 0;
        try
        {
            lock (_syncLockObject)
            {
                ret = GetDriverChecklistItemsQuery(type, fleetGroupId).Count();
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.GetDriverChecklistItemsCount"));
        }
        return ret;
    }
    public List<DBDriverCheckListItem> GetDriverChecklistItems(ChecklistType type, int fleetGroupId)
    {
        var ret = new List<DBDriverCheckListItem>();
        try
        {
            lock (_syncLockObject)
            {
                ret.AddRange(GetDriverChecklistItemsQuery(type, fleetGroupId));
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.GetDriverChecklistItems"));
        }
        return ret;
    }
    /// <summary>
    /// Login and Logout add a flag filter; any other ChecklistType returns all items for the fleet
    /// group. The query is deferred and runs under the caller's lock.
    /// </summary>
    TableQuery<DBDriverCheckListItem> GetDriverChecklistItemsQuery(ChecklistType type, int fleetGroupId)
    {
        var checkListItems = _dbConn.Table<DBDriverCheckListItem>().Where(i => i.FleetGroupId == fleetGroupId);
        switch (type)
        {
            case ChecklistType.Login:
                checkListItems = checkListItems.Where(i => i.OnLogin == true);
                break;
            case ChecklistType.Logout:
                checkListItems = checkListItems.Where(i => i.OnLogout == true);
                break;
            default:
                break;
        }
        return checkListItems;
    }
    #endregion

    /// <summary>
    /// Stored as the version's string form; the getter passes the stored string, or "" when none is
    /// stored, to HelperFunctions.ValidateVersion.
    /// </summary>
    public Version ApiVersion {
        get => HelperFunctions.ValidateVersion(QueryOptionValue(nameof(ApiVersion)));
        set => WriteOptionValue(nameof(ApiVersion), value.ToString());
    }

    #region Linehaul 

    /// <summary>
    /// A null or non-positive manifestId loads all jobs, because a lifted comparison with null is
    /// false. Each job gets its pickup-deliveries attached by ManifestId.
    /// </summary>
    public IEnumerable<DBLinehaulJob> GetLinehaulJobs(int? manifestId = null)
    {
        try
        {
            lock (_syncLockObject)
            {
                var ret = _dbConn.Table<DBLinehaulJob>();
                if (manifestId > 0)
                {
                    ret = ret.Where(lhj => lhj.ManifestId == manifestId);
                }

                // GroupJoin runs as LINQ over objects, so both tables are read into memory and
                // joined there. A job with no pickup-deliveries gets an empty sequence, and ToList
                // materialises the result while the lock is still held.
                return ret.GroupJoin(
                    _dbConn.Table<DBLinehaulJobPickupDelivery>(),
                    lhj => lhj.ManifestId,
                    pud => pud.ManifestId,
                    (lhj, puds) => { lhj.PickupDeliveries = puds; return lhj; }).ToList();
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.GetLinehaulJobs"));
            return Enumerable.Empty<DBLinehaulJob>();
        }
    }
    /// <summary>
    /// Returns the first job of that fleet whose status is BlockDepartedDepot, or null when there
    /// is none or the read fails.
    /// </summary>
    public DBLinehaulJob GetDepartedLinehaulJobByFleet(int linehaulFleetId)
    {
        DBLinehaulJob departedLinehaulJob = null;
        try
        {
            lock (_syncLockObject)
            {
                departedLinehaulJob = _dbConn.Table<DBLinehaulJob>()
                    .Where(lhj => lhj.FleetId == linehaulFleetId && lhj.ManifestStatus == ManifestStatusCode.BlockDepartedDepot)
                    .FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.GetDepartedLinehaulJobByFleet"));
        }
        return departedLinehaulJob;
    }
    /// <summary>
    /// Inserts the jobs and then all their pickup-deliveries. The linehaulJobs sequence is
    /// enumerated twice, once for each InsertAll.
    /// </summary>
    public void UpdateLinehaulJobs(IEnumerable<DBLinehaulJob> linehaulJobs, bool clearAllFirst = false)
    {
        try
        {
            lock (_syncLockObject)
            {
                if (clearAllFirst)
                {
                    //When doing a diff update dataset isn't complete. We must clear down first then add new data.
                    RemoveLinehaulJobs(Enumerable.Empty<int>());
                }
                // In sqlite-net this true means each InsertAll call runs in its own transaction,
                // so the jobs and the pickup-deliveries are committed separately.
                _dbConn.InsertAll(linehaulJobs, true);
                _dbConn.InsertAll(linehaulJobs.SelectMany(lhj => lhj.PickupDeliveries), true);
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.UpdateLinehaulJobs"));
        }
    }
    /// <summary>
    /// Changes the status of every job row with that ManifestId; an unknown id changes nothing and
    /// raises no error.
    /// </summary>
    public void UpdateLinehaulJobStatus(int manifestId, ManifestStatusCode newStatus)
    {
        try
        {
            lock (_syncLockObject)
            {
                //Update will query the object from the databse and then update any properties, we don't use this, just perform raw SQL update
                _dbConn.Execute("UPDATE [LinehaulJobs] SET ManifestStatus = ? WHERE ManifestId = ?", newStatus, manifestId);
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.UpdateLinehaulJobStatus"));
        }
    }
    /// <summary>
    /// One statement sets IsFirst to the comparison result on every row. For manifest 42, row 42
    /// gets 1 and all others 0; an unknown id clears the flag everywhere.
    /// </summary>
    public void SetLinehaulJobAsFirst(int manifestId)
    {
        try
        {
            lock (_syncLockObject)
            {
                //Update will query the object from the databse and then update any properties, we don't use this, just perform raw SQL update
                _dbConn.Execute("UPDATE [LinehaulJobs] SET IsFirst = (ManifestId = ?);", manifestId);
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.SetLinehaulJobAsFirst"));
        }
    }
    /// <summary>
    /// Null or empty manifestIds deletes everything; otherwise only the listed manifests are
    /// removed. Pickup-deliveries are deleted before their jobs in both branches.
    /// </summary>
    public void RemoveLinehaulJobs(IEnumerable<int> manifestIds)
    {
        try
        {
            lock (_syncLockObject)
            {
                if (manifestIds?.Any() == true)
                {
                    _dbConn.Table<DBLinehaulJobPickupDelivery>().Delete(pud => manifestIds.Contains(pud.ManifestId));
                    _dbConn.Table<DBLinehaulJob>().Delete(lhj => manifestIds.Contains(lhj.ManifestId));
                }
                else
                {
                    //Delete ALL
                    _dbConn.DeleteAll<DBLinehaulJobPickupDelivery>();
                    _dbConn.DeleteAll<DBLinehaulJob>();
                }
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DataAccess.RemoveLinehaulJobs"));
        }
    }
    #endregion Linehaul
}
