using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace VelraNor.NodeService.Core;

/// <summary>
/// The bundled PostgreSQL cluster: how setup makes it, starts and stops it while it is provisioned, and the role
/// and database the shop API logs in to. The cluster listens on 127.0.0.1 at NodeNames.DatabasePort only.
/// </summary>
public static class DatabaseSetup
{
    /// <summary>
    /// 4096 is PostgreSQL's own default for SCRAM. The count is written into the verifier, so the
    /// server always uses the one it was made with.
    /// </summary>
    private const int ScramIterations = 4096;

    /// <summary>A new random password, safe in a connection URL as it stands.</summary>
    public static string NewPassword() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    /// <summary>initdb for a new cluster: the superuser's password from a file, SCRAM logins, UTF-8.</summary>
    public static IReadOnlyList<string> InitdbArguments(string data, string passwordFile, string logs, bool windows) =>
    [
        "-D", data, "-U", NodeNames.Superuser, "--pwfile=" + passwordFile,
        "--auth-host=scram-sha-256", "--auth-local=" + (windows ? "scram-sha-256" : "peer"),
        "-E", "UTF8", "--no-locale", "--no-instructions",
    ];

    /// <summary>pg_ctl starting the new cluster for provisioning, on the database port of 127.0.0.1 only, and
    /// waiting until it accepts connections.</summary>
    public static IReadOnlyList<string> TemporaryStartArguments(string data, string serverLog) =>
    [
        "start", "-w", "-t", "120", "-D", data, "-l", serverLog,
        "-o", "-p " + NodeNames.DatabasePort.ToString(CultureInfo.InvariantCulture)
              + " -c listen_addresses=" + NodeNames.Loopback,
    ];

    /// <summary>
    /// Fast mode rolls back open sessions rather than waiting for them; -w waits up to 120 seconds
    /// for the stop.
    /// </summary>
    public static IReadOnlyList<string> StopArguments(string data) =>
        ["stop", "-w", "-t", "120", "-m", "fast", "-D", data];

    /// <summary>psql as the superuser over TCP, reading the script from its input and stopping at the first
    /// error.</summary>
    public static IReadOnlyList<string> PsqlArguments() =>
    [
        "-X", "-q", "-h", NodeNames.Loopback, "-p", NodeNames.DatabasePort.ToString(CultureInfo.InvariantCulture),
        "-U", NodeNames.Superuser, "-d", "postgres", "-v", "ON_ERROR_STOP=1",
    ];

    /// <summary>The application role, logging in with the given SCRAM verifier, and its own database.</summary>
    public static string ProvisioningSql(string verifier) =>
        $"""
        CREATE ROLE {NodeNames.DatabaseRole} LOGIN PASSWORD '{verifier}';
        CREATE DATABASE {NodeNames.DatabaseName} OWNER {NodeNames.DatabaseRole} ENCODING 'UTF8';
        REVOKE ALL ON DATABASE {NodeNames.DatabaseName} FROM PUBLIC;

        """;

    /// <summary>The SCRAM-SHA-256 verifier PostgreSQL stores for a password, so the password itself never reaches
    /// the server: SCRAM-SHA-256$iterations:salt$StoredKey:ServerKey (RFC 5803).</summary>
    public static string ScramVerifier(string password)
    {
        // A fresh salt on every call, so two verifiers for the same password differ.
        var salt = RandomNumberGenerator.GetBytes(16);
        // PBKDF2 with HMAC-SHA-256 and a 32-byte output is SCRAM's salted password.
        var salted = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, ScramIterations,
            HashAlgorithmName.SHA256, 32);
        // The literal key names are fixed by SCRAM; any other text would give a verifier no client
        // could log in against.
        var clientKey = HMACSHA256.HashData(salted, "Client Key"u8);
        var serverKey = HMACSHA256.HashData(salted, "Server Key"u8);
        // Only the hash of the client key (the StoredKey) is kept. The result has the shape
        // SCRAM-SHA-256$4096:<24 base64 chars>$<44 chars>:<44 chars>, since 16 bytes encode to 24
        // characters and 32 bytes to 44.
        return $"SCRAM-SHA-256${ScramIterations}:{Convert.ToBase64String(salt)}$" +
               $"{Convert.ToBase64String(SHA256.HashData(clientKey))}:{Convert.ToBase64String(serverKey)}";
    }

    /// <summary>The shop API's connection to the bundled database.</summary>
    public static string DatabaseUrl(string password) =>
        $"postgresql://{NodeNames.DatabaseRole}:{password}@{NodeNames.Loopback}:" +
        $"{NodeNames.DatabasePort.ToString(CultureInfo.InvariantCulture)}/{NodeNames.DatabaseName}";
}
