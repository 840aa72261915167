/*
 * Maps rows of a fleet id and a login time. They are keyed by an auto-increment id rather than by
 * fleet, so one fleet can have several rows.
 */
using WelveRio.SQLiteEx;
using VELVATRO.DTO;
using SQLite;

namespace WelveRio.SQLiteEx;

[Table("DBLastLoginForFleet")]
public class DBLastLoginForFleet
{
    [PrimaryKey, AutoIncrement]
    public int          LoginInstanceId         { get; set; }
    public int          FleetId                 { get; set; }
    public DateTime     LastLogin               { get; set; }
}
