/*
 * Builds an in-toto style provenance statement for one file and sends it as JSON through a
 * session. PublishProvenance calls GenerateStatement, which names the subject after the file and
 * hashes it with GetSha256. The result is serialized by Newtonsoft using the JsonProperty names on
 * the schema classes below, then sent with a PUT to "provenance". A failure while building is
 * logged and yields null, and PublishProvenance then stops before sending.
 */
using Newtonsoft.Json;
using PelsaNix.RestClient;
using SessionMgmt.LIME;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PelsaNix.SLSA
{
    public class Provenance
    {
        /// <summary>
        /// Any exception, such as a missing or unreadable file from GetSha256, is caught and logged
        /// rather than thrown to the caller.
        /// </summary>
        public static ProvenanceStatement GenerateStatement(string filePath)
        {
            try
            {
                QLogger.Log($"Starting Generate Provenanace Statement for {filePath}");
                // The directory and only the last extension are dropped, so "out/app.tar.gz" gives
                // "app.tar".
                var artifactName = Path.GetFileNameWithoutExtension(filePath);
                // Hashing runs first, so an unreadable file fails before any object is built.
                var sha256 = GetSha256(filePath);

                // Apart from the name, the hash and the two timestamps, every field is a fixed
                // literal. Both timestamps read DateTimeOffset.UtcNow while this object is built,
                // so they are nearly identical.
                var provenanceStatement = new ProvenanceStatement
                {
                    Id = artifactName,
                    Statement = new Statement
                    {
                        Type = "https://in-toto.io/Statement/v0.1",
                        Subject = new Subject[]
                        {
                    new Subject
                    {
                        Name = artifactName,
                        Digest = new Digest { Sha256 = sha256 }
                    }
                        },
                        PredicateType = "string",
                        Predicate = new Predicate
                        {
                            Builder = new Builder
                            {
                                Id = "string"
                            },
                            BuildType = "string",
                            BuildConfig = new BuildConfig
                            {
                            },
                            Invocation = new Invocation
                            {
                                Parameters = new BuildConfig
                                {
                                },
                                Environment = new BuildConfig
                                {
                                },
                                ConfigSource = new ConfigSource
                                {
                                    Uri = "string",
                                    Digest = new BuildConfig
                                    {
                                    },
                                    EntryPoint = "string"
                                }
                            },
                            Materials = new Material[]
                            {
                        new Material
                        {
                            // The single material has a literal uri and an empty digest, which
                            // serializes as {}.
                            Uri = "string",
                            Digest = new BuildConfig
                            {
                            }
                        }
                            },
                            Metadata = new Metadata
                            {
                                BuildInvocationId = "string",
                                BuildStartedOn = DateTimeOffset.UtcNow,
                                BuildFinishedOn = DateTimeOffset.UtcNow,
                                Completeness = new Completeness
                                {
                                    Parameters = true,
                                    Environment = true,
                                    Materials = true
                                },
                                Reproducible = true
                            }
                        }
                    }
                };
                QLogger.Log($"Provenanace Statement Generated for {filePath}");
                return provenanceStatement;
            }
            catch (Exception e)
            {
                // The exception is only logged; control falls through to return null.
                QLogger.LogException(e);
            }
            return null;
        }
        /// <summary>
        /// Streams the file through SHA-256 and returns the 32-byte hash as 64 lowercase hex
        /// characters. BitConverter writes "AB-CD" style pairs, so the dashes are removed and the
        /// case lowered. Errors are not caught here.
        /// </summary>
        public static string GetSha256(string filePath)
        {
            using (var sha256 = SHA256.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    var hashBytes = sha256.ComputeHash(stream);
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        /// <summary>
        /// The send runs on the thread pool, and Result blocks the caller until it ends. An
        /// exception thrown there reaches the caller wrapped in an AggregateException, since only
        /// GenerateStatement catches.
        /// </summary>
        public static void PublishProvenance(string filePath, Session currentSession)
        {
            var statement = GenerateStatement(filePath);
            // GenerateStatement has already logged the failure, so nothing is sent.
            if (statement == null)
            {
                return;
            }
            // Keys come from the JsonProperty names, such as "id", "statement" and "_type".
            string jsonInput = JsonConvert.SerializeObject(statement);
            SessionResponse response = Task.Run(() => currentSession.SendPutRequest("provenance", jsonInput, false)).Result;
            if (response.IsSuccessStatusCode)
            {
                QLogger.Log($"Provenance uploaded successfully");
            }
            else
            {
                // Failure is only logged, and the method returns normally in both branches.
                QLogger.LogError("Could not upload Provenance");
            }
        }

    }

    //Implementing JSON schema for Provenance generation JSON
    public class ProvenanceStatement
    {
        /// <summary>
        /// The id holds the same artifact name as the subject name.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("statement")]
        public Statement Statement { get; set; }

    }

    public class Statement
    {
        /// <summary>
        /// The key has a leading underscore, as in the in-toto statement layout.
        /// </summary>
        [JsonProperty("_type")]
        public string Type { get; set; }
        [JsonProperty("subject")]
        public Subject[] Subject { get; set; }
        [JsonProperty("predicateType")]
        public string PredicateType { get; set; }
        [JsonProperty("predicate")]
        public Predicate Predicate { get; set; }
    }

    public class Predicate
    {
        [JsonProperty("builder")]
        public Builder Builder { get; set; }
        [JsonProperty("buildType")]
        public string BuildType { get; set; }
        [JsonProperty("invocation")]
        public Invocation Invocation { get; set; }
        [JsonProperty("buildConfig")]
        public BuildConfig BuildConfig { get; set; }
        [JsonProperty("metadata")]
        public Metadata Metadata { get; set; }
        [JsonProperty("materials")]
        public Material[] Materials { get; set; }

    }

    /// <summary>
    /// This class has no members, so every property typed with it serializes as {}. It is used for
    /// the parameters, environment, config and digest maps.
    /// </summary>
    public class BuildConfig
    {

    }

    public class Builder
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class Invocation
    {
        [JsonProperty("configSource")]
        public ConfigSource ConfigSource { get; set; }
        [JsonProperty("parameters")]
        public BuildConfig Parameters { get; set; }
        [JsonProperty("environment")]
        public BuildConfig Environment { get; set; }
    }

    public class ConfigSource
    {
        [JsonProperty("uri")]
        public string Uri { get; set; }
        [JsonProperty("digest")]
        public BuildConfig Digest { get; set; }
        [JsonProperty("entryPoint")]
        public string EntryPoint { get; set; }
    }

    public class Material
    {
        [JsonProperty("uri")]
        public string Uri { get; set; }
        [JsonProperty("digest")]
        public BuildConfig Digest { get; set; }
    }

    public class Metadata
    {
        [JsonProperty("buildInvocationId")]
        public string BuildInvocationId { get; set; }
        /// <summary>
        /// Newtonsoft writes a DateTimeOffset as ISO 8601 text that keeps its offset, here +00:00.
        /// </summary>
        [JsonProperty("buildStartedOn")]
        public DateTimeOffset BuildStartedOn { get; set; }
        [JsonProperty("buildFinishedOn")]
        public DateTimeOffset BuildFinishedOn { get; set; }
        [JsonProperty("completeness")]
        public Completeness Completeness { get; set; }
        [JsonProperty("reproducible")]
        public bool Reproducible { get; set; }
    }

    public class Completeness
    {
        [JsonProperty("parameters")]
        public bool Parameters { get; set; }
        [JsonProperty("environment")]
        public bool Environment { get; set; }
        [JsonProperty("materials")]
        public bool Materials { get; set; }
    }

    public class Subject
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("digest")]
        public Digest Digest { get; set; }
    }

    /// <summary>
    /// The only key is sha256, filled by GetSha256 with lowercase hex.
    /// </summary>
    public class Digest
    {
        [JsonProperty("sha256")]
        public string Sha256 { get; set; }
    }
}
