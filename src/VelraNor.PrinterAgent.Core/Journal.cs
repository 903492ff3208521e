/*
 * Keeps a durable SQLite journal of print lease attempts in one directory, so that a stable job is
 * not printed twice automatically. The constructor takes an exclusive lock file, prepares the
 * schema and binds the journal to one identity. Save records each new lease as a Saved attempt.
 * Update moves an attempt forward, and Pending lists unfinished attempts. Jobs carry a fingerprint
 * of their printer and payload, and a new attempt for a job is refused unless every earlier
 * attempt is provably unprinted.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace VelraNor.PrinterAgent.Core;

public sealed class Journal : IDisposable
{
    private readonly SqliteConnection database;
    /// <summary>
    /// Opened with FileShare.None and held until Dispose, so a second process using the same
    /// directory fails in the constructor.
    /// </summary>
    private readonly FileStream processLock;
    public Journal(string directory, string identity)
    {
        Directory.CreateDirectory(directory);
        processLock = new FileStream(Path.Combine(directory, "agent.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Pooling is off so that Dispose really releases the file. If any setup step throws, the
        // catch disposes the connection and the lock before rethrowing.
        database = new SqliteConnection(new SqliteConnectionStringBuilder{DataSource = Path.Combine(directory,"journal.db"),Pooling=false}.ToString()); try{
        // WAL with synchronous FULL makes each commit durable before the call returns.
        // busy_timeout waits up to 5000 ms for a competing writer.
        database.Open(); Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;");
        Execute(@"CREATE TABLE IF NOT EXISTS metadata (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS jobs (id TEXT PRIMARY KEY, fingerprint TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS attempts (
    token TEXT PRIMARY KEY, job_id TEXT NOT NULL REFERENCES jobs(id), envelope TEXT NOT NULL,
    stage TEXT NOT NULL, result TEXT, observed TEXT);
CREATE INDEX IF NOT EXISTS attempts_job ON attempts(job_id);
CREATE INDEX IF NOT EXISTS attempts_pending ON attempts(stage) WHERE stage != 'Done';");
        if(Scalar("PRAGMA quick_check;")!="ok") throw new InvalidDataException("Printer journal integrity check failed.");
        // The first identity written binds the file for good, because the INSERT OR IGNORE below
        // never overwrites it.
        var stored=Scalar("SELECT value FROM metadata WHERE key='identity';"); if(stored!=null&&stored!=identity)throw new InvalidDataException("Journal belongs to another device or server. Preserve it and use the original pairing.");
        Execute("INSERT OR IGNORE INTO metadata(key,value) VALUES('identity',$value);",("$value",identity));
        }catch{Dispose();throw;}
    }

    public JournalAttempt Save(PrintLease lease)
    {
        Validate(lease);
        // Hex SHA-256 of the printer key, a newline and the raw payload text. Reformatting the
        // payload's whitespace changes the fingerprint.
        var fingerprint=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lease.PrinterKey+"\n"+lease.Payload.GetRawText())));
        var existingFingerprint=Scalar("SELECT fingerprint FROM jobs WHERE id=$id;",("$id",lease.JobId));
        if(existingFingerprint!=null&&existingFingerprint!=fingerprint)throw new InvalidDataException("A stable job changed its frozen payload or printer.");
        // Replaying the same token returns the stored attempt at its current stage. The lease must
        // match by record equality or, failing that, by serialized JSON.
        if(Find(lease.LeaseToken) is {} exact){
            if(exact.Lease!=lease&&JsonSerializer.Serialize(exact.Lease,Wire.Json)!=JsonSerializer.Serialize(lease,Wire.Json))
                throw new InvalidDataException("An existing lease changed.");
            return exact;
        }
        // Every earlier attempt for this job must pass SafeToRetry, otherwise the lease is
        // refused.
        foreach(var existing in Read("WHERE job_id=$id",("$id",lease.JobId)))
            if(!SafeToRetry(existing))throw new InvalidDataException("Stable job already has a potentially executed attempt; refusing automatic duplicate.");
        // The job row and the attempt row commit together or not at all.
        using var transaction=database.BeginTransaction();try{
        Execute("INSERT OR IGNORE INTO jobs(id,fingerprint) VALUES($id,$value);",transaction,("$id",lease.JobId),("$value",fingerprint));
        Execute("INSERT INTO attempts(token,job_id,envelope,stage) VALUES($token,$id,$json,'Saved');",transaction,
            ("$token",lease.LeaseToken),("$id",lease.JobId),("$json",JsonSerializer.Serialize(lease,Wire.Json)));
        transaction.Commit();return new JournalAttempt(lease,AttemptStage.Saved,null,null);
        }finally{transaction?.Dispose();}
    }
    public IReadOnlyList<JournalAttempt> All() => Read("");
    public IReadOnlyList<JournalAttempt> Pending() => Read("WHERE stage != 'Done'");
    /// <summary>
    /// The condition is spliced into the SQL text, and callers pass fixed literals. Values travel
    /// only as parameters, and rowid order returns attempts in insertion order.
    /// </summary>
    private IReadOnlyList<JournalAttempt> Read(string condition, params (string Name,string?Value)[] parameters)
    {
        using var command=Command("SELECT envelope,stage,result,observed FROM attempts "+condition+" ORDER BY rowid;",parameters);
        using var reader=command.ExecuteReader();var values=new List<JournalAttempt>();
        while(reader.Read())values.Add(new(
            JsonSerializer.Deserialize<PrintLease>(reader.GetString(0),Wire.Json)!,Enum.Parse<AttemptStage>(reader.GetString(1)),
            reader.IsDBNull(2)?null:JsonSerializer.Deserialize<PrintResult>(reader.GetString(2),Wire.Json),
            reader.IsDBNull(3)?null:JsonSerializer.Deserialize<AttemptResponse>(reader.GetString(3),Wire.Json)));
        return values;
    }
    public JournalAttempt? Find(string token)=>Read("WHERE token=$token",("$token",token)).SingleOrDefault();
    /// <summary>
    /// Stages compare by enum value, so the stage may stay the same or advance. A null result or
    /// observation keeps the stored one, so neither can be cleared.
    /// </summary>
    public JournalAttempt Update(JournalAttempt attempt,AttemptStage stage,PrintResult? result=null,AttemptResponse? observed=null)
    {
        if(result is {IsValid:false})throw new InvalidDataException("Invalid print outcome.");
        if(observed!=null)ValidateObservation(attempt.Lease,observed);
        if(stage==AttemptStage.ResultPending&&result==null&&attempt.Result==null)throw new InvalidDataException("Missing print outcome.");
        if(attempt.Result!=null&&result!=null&&attempt.Result!=result)throw new InvalidDataException("A saved print outcome cannot change.");
        if(stage<attempt.Stage)throw new InvalidDataException("Journal transitions cannot move backwards.");
        var next=attempt with{Stage=stage,Result=result??attempt.Result,Observed=observed??attempt.Observed};
        // Matching on the old stage makes this a compare-and-set. A concurrent change or a missing
        // row leaves zero rows affected and throws below.
        using var command=Command("UPDATE attempts SET stage=$stage,result=$result,observed=$observed WHERE token=$token AND stage=$old;",
            ("$stage",stage.ToString()),("$result",next.Result==null?null:JsonSerializer.Serialize(next.Result,Wire.Json)),
            ("$observed",next.Observed==null?null:JsonSerializer.Serialize(next.Observed,Wire.Json)),
            ("$token",attempt.Lease.LeaseToken),("$old",attempt.Stage.ToString()));
        if(command.ExecuteNonQuery()!=1)throw new InvalidDataException("Stale or missing journal attempt.");
        return next;
    }
    /// <summary>
    /// Safe only once Done: either the printer reported NOT_PRINTED and the server did not
    /// contradict it, or no local result exists and the server reports the lease expired unreceived
    /// with the job back in QUEUED.
    /// </summary>
    private static bool SafeToRetry(JournalAttempt attempt)=> attempt.Stage==AttemptStage.Done
        && ((attempt.Result?.Outcome=="NOT_PRINTED")&&(attempt.Observed==null||attempt.Observed.Outcome=="NOT_PRINTED")
        || attempt.Result==null && attempt.Observed is {FinishedAt:not null,ReceivedAt:null,Outcome:"LEASE_EXPIRED"} expired && expired.Status=="QUEUED");
    /// <summary>
    /// The reply must echo the lease's job, token and lease-until. It also needs a known status,
    /// and an outcome whenever FinishedAt is set.
    /// </summary>
    public static void ValidateObservation(PrintLease lease,AttemptResponse observed)
    {
        if(observed.JobId!=lease.JobId||observed.LeaseToken!=lease.LeaseToken||observed.LeaseUntil!=lease.LeaseUntil||observed.LeaseMs<0
            ||observed.Status is not "QUEUED" and not "LEASED" and not "FAILED" and not "RECEIVED" and not "SPOOLED" and not "EXPIRED" and not "UNCERTAIN" and not "CANCELLED"
            ||observed.FinishedAt!=null&&string.IsNullOrEmpty(observed.Outcome))throw new InvalidDataException("Invalid reconciliation response.");
    }
    /// <summary>
    /// Reads the stored counter, treating a missing value as 0, and adds 1 with overflow checking.
    /// For example, a stored 7 returns and stores 8.
    /// </summary>
    public int NextDiscoverySequence() { var value=checked(int.Parse(Scalar("SELECT value FROM metadata WHERE key='discovery';")??"0",System.Globalization.CultureInfo.InvariantCulture)+1); ObserveDiscoverySequence(value); return value; }
    /// <summary>
    /// The upsert keeps the larger of the stored and given values, so a lower sequence never moves
    /// the counter back.
    /// </summary>
    public void ObserveDiscoverySequence(int sequence){if(sequence<1)throw new InvalidDataException("Invalid discovery sequence.");Execute("INSERT INTO metadata(key,value) VALUES('discovery',$value) ON CONFLICT(key) DO UPDATE SET value=MAX(CAST(metadata.value AS INTEGER),CAST(excluded.value AS INTEGER));",("$value",sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)));}

    /// <summary>
    /// Ids allow only ASCII letters, digits, '-' and '_'. LeaseMs must fall between 1 and
    /// 3,600,000, and LeaseUntil may not pass ExpiresAt.
    /// </summary>
    private static void Validate(PrintLease lease)
    {
        if(lease.ProtocolVersion!=1||string.IsNullOrWhiteSpace(lease.JobId)||lease.JobId.Length>100
            ||string.IsNullOrWhiteSpace(lease.LeaseToken)||lease.LeaseToken.Length>100
            ||(lease.JobId.Concat(lease.LeaseToken).Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'_')))
            ||string.IsNullOrWhiteSpace(lease.PrinterKey)||lease.PrinterKey.Length>200||lease.PrinterKey.Any(char.IsControl)
            ||lease.Payload.ValueKind!=JsonValueKind.Object||lease.LeaseUntil>lease.ExpiresAt
            ||lease.LeaseMs<1||lease.LeaseMs>3_600_000)throw new InvalidDataException("Invalid print lease.");
    }
    private void Execute(string sql,params (string Name,string?Value)[] parameters)=>Execute(sql,null,parameters);
    private void Execute(string sql,SqliteTransaction? transaction,params (string Name,string?Value)[] parameters)
    {using var command=Command(sql,parameters);command.Transaction=transaction;command.ExecuteNonQuery();}
    private string? Scalar(string sql,params (string Name,string?Value)[] parameters){using var command=Command(sql,parameters);return command.ExecuteScalar()?.ToString();}
    /// <summary>
    /// Null values are sent as DBNull, so they become SQL NULL.
    /// </summary>
    private SqliteCommand Command(string sql,params (string Name,string?Value)[] parameters)
    {var command=database.CreateCommand();command.CommandText=sql;foreach(var item in parameters)command.Parameters.AddWithValue(item.Name,item.Value==null?DBNull.Value:item.Value);return command;}
    public void Dispose() {database.Dispose();processLock.Dispose();}
}
