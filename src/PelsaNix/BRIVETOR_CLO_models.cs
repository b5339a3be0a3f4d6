/*
 * Holds the records that describe a product release and its manifest and release-note publish
 * requests, plus a repository metadata map that is stored on disk. CloMetadata.SaveMetadata
 * serializes the map to JSON, writes it to the given path and then passes that path to
 * Util.EncryptFile. ReadMetadata reverses this with Util.DecryptFile and deserialization. Reading
 * refuses any file created more than 90000 seconds earlier. Both methods report through ResultCode
 * and log caught exceptions instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
namespace PelsaNix
{
	public class CloRelease {
	[JsonProperty("productUuid")] public string productUuid { get; set; }
	[JsonProperty("publisherID")] public string publisherID { get; set; }
	[JsonProperty("version")] public string version { get; set; }
	[JsonProperty("serviceAccount")] public string serviceAccount { get; set; }
	[JsonProperty("gitUrl")] public string gitUrl { get; set; }
	[JsonProperty("lostReview")] public string lostReview { get; set; }
	[JsonProperty("publishStartTimestamp")] public string publishStartTimestamp { get; set; }
	[JsonProperty("publishEndTimestamp")] public string publishEndTimestamp { get; set; }
	[JsonProperty("branch")] public string branch { get; set; }

	public CloRelease(string productUuid, string publisherID, ValidBranch cloBranch, string version, string serviceAccount, 
					string gitUrl, string lostReview, string publishStartTimestamp, string publishEndTimestamp)
	{
		this.productUuid = productUuid;
		this.publisherID = publisherID;
		// The branch is stored as the enum member's name, so the JSON carries text rather than a
		// number.
		branch = cloBranch.ToString();
		this.version = version;
		this.serviceAccount = serviceAccount;
		this.gitUrl = gitUrl;
		this.lostReview = lostReview;
		this.publishStartTimestamp = publishStartTimestamp;
		this.publishEndTimestamp = publishEndTimestamp;
	}
}

public class CloReleaseNotesPublishRequest {
	public string releaseNoteFileName { get; set; }
	public string productUuid { get; set; }
	public string version { get; set; }

	public CloReleaseNotesPublishRequest(string manifestFileName, string productUuid, string version)
	{
		// The first argument becomes releaseNoteFileName even though its parameter is called
		// manifestFileName.
		releaseNoteFileName = manifestFileName;
		this.productUuid = productUuid;
		this.version = version;
	}
}

public class CloManifestFilePublishRequest {
	public string manifestFileName { get; set; }
	public string productUuid { get; set; }
	public string version { get; set; }

	public CloManifestFilePublishRequest(string manifestFileName, string productUuid, string version)
	{
		this.manifestFileName = manifestFileName;
		this.productUuid = productUuid;
		this.version = version;
	}
}

public class CloUploadResponse {
	public string errorCode { get; set; }
	public string errorDetails { get; set; }
	public string errorId { get; set; }
	public string errorMessage { get; set; }
	public CloUploadResponse(string errorCode, string errorDetails, string errorId, string errorMessage)
	{
		this.errorCode = errorCode;
		this.errorDetails = errorDetails;
		this.errorId = errorId;
		this.errorMessage = errorMessage;
	}
}

public class ManifestReleaseNoteUrl {
	public string manifestFileUrl;
	public string releaseNoteFileUrl;

	public ManifestReleaseNoteUrl()
	{
	}
}

public class CloMetadata {
	/// <summary>
	/// Initialized here so that a freshly built instance serializes with an empty repoDetails
	/// object.
	/// </summary>
	[JsonProperty("repoDetails")] public Dictionary<string, CloFileSet> repoDetails = new Dictionary<string, CloFileSet>();

	public CloMetadata()
	{
	}

	public static ResultCode SaveMetadata(string filePath, CloMetadata cloMetadata_instance)
	{
		try
		{
			File.WriteAllText(filePath, Newtonsoft.Json.JsonConvert.SerializeObject(cloMetadata_instance));

			var status = Util.EncryptFile(filePath);
			// A false result from Util.EncryptFile gives BadFile. Any exception from writing or
			// encrypting is logged and gives Exception.
			return status ? ResultCode.OK : ResultCode.BadFile;
		}
		catch (Exception ex)
		{
			QLogger.LogException(ex, "SaveMetadata : Exception ocuured");
			return ResultCode.Exception;
		}
	}

	/// <summary>
	/// The ref argument is set to null when the file is too old and to the deserialized result
	/// after decryption. It is left untouched when decryption yields empty text or an exception is
	/// thrown.
	/// </summary>
	public static ResultCode ReadMetadata(string filePath, ref CloMetadata cloMetadata_instance)
	{
		try
		{
			var cloMetadata_file_info = new FileInfo(filePath);
			var CreationTime = cloMetadata_file_info.CreationTime;
			var file_creation_time = CreationTime.ToUniversalTime();
			var LastWriteTime = cloMetadata_file_info.LastWriteTime;
			var file_last_update_time = LastWriteTime.ToUniversalTime();
			var utc_time_now = DateTime.UtcNow;
			// Age is taken from the creation time, not the last write time. 90000 seconds is 25
			// hours, so a file created 26 hours ago (93600 s) is rejected as BadFile. For a path
			// that does not exist, FileInfo reports a creation time in 1601, so the age is far
			// over the limit and BadFile is returned without an exception.
			System.TimeSpan diff = utc_time_now - file_creation_time;
			if (diff.TotalSeconds > 90000d)
			{
				// file validity period over
				cloMetadata_instance = null;
				return ResultCode.BadFile;
			}

			var fileText = Util.DecryptFile(filePath);
			if (string.IsNullOrEmpty(fileText))
				return ResultCode.BadFile;
			cloMetadata_instance = JsonConvert.DeserializeObject<CloMetadata>(fileText);
			if (cloMetadata_instance == null)
				return ResultCode.BadFile;
			return ResultCode.OK;
		}
		catch (Exception ex)
		{
			QLogger.LogException(ex, "ReadMetadata : Exception ocuured ");
			return ResultCode.Exception;
		}
	}
}
public class IncludedComponentsData
{
	public string ComponentName;
	public string Version;
	public SerializableTable IncludedComponents;

	public IncludedComponentsData()
	{
	}

	public IncludedComponentsData(string name, string version, SerializableTable includedComponents)
	{
		ComponentName = name;
		Version = version;
		IncludedComponents = includedComponents;
	}
}

}
