/*
 * Maps rows of the RestMessages table: topic, body, HTTP method, auth token and an ERP-API flag,
 * keyed by a caller-supplied ObjectId.
 */
#nullable enable
using WelveRio.SQLiteEx;
using VELVATRO.DTO;
using SQLite;

namespace WelveRio.SQLiteEx;

[Table(TABLE_NAME)]
public class DBRestMessage
{
    public const string TABLE_NAME = "RestMessages";
        
    [PrimaryKey]
    public long ObjectId { get; set; }
        
    public string? Topic { get; set; }
        
    public string? Body { get; set; }
        
    public string? HttpMethod { get; set; }

    public bool SendToErpApi { get; set; }
        
    public string? AuthToken { get; set; }
}
