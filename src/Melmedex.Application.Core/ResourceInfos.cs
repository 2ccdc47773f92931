/*
 * Defines resource-usage records stored through the MongoDB driver. They share an abstract base
 * with a timestamp and a Type string, and there are five subclasses for different kinds of usage.
 * Each subclass constructor sets Type to its own DefaultType constant, and each overrides
 * GetStatKey to build a grouping string from its own fields. The BsonKnownTypes list lets the
 * driver map stored documents back to these subclasses when reading through the base type.
 */
using System;
using System.Collections.Generic;

using Melmedex.DataModel.Core;

using MongoDB.Bson.Serialization.Attributes;

using Newtonsoft.Json;

namespace Melmedex.Application.Core
{
    [BsonKnownTypes(typeof(VMResourceInfo),
                    typeof(SolverResourceInfo),
                    typeof(FileTransferResourceInfo),
                    typeof(AEUResourceInfo),
                    typeof(EncryptionResourceInfo))]
    public abstract class ResourceInfo
    {
        /// <summary>
        /// The base class never assigns this value, so Type stays null unless a subclass
        /// constructor or the caller sets it.
        /// </summary>
        public const string DefaultType = "ResourceInfo";
        public string Type { get; set; }
        public abstract string GetStatKey();
        /// <summary>
        /// Set at construction; reading a stored record may replace it with the stored time.
        /// </summary>
        public DateTime DateTime { get; set; } = DateTime.UtcNow;
    }

    public class AEUResourceInfo : ResourceInfo
    {
        public const string DefaultType = "AEUResourceInfo";

        public AEUResourceInfo()
        {
            Type = DefaultType;
        }

        public double SoftwareUnitsUsed { get; set; }
        public double HardwareUnitsUsed { get; set; }

        /// <summary>
        /// Joins both unit counts with a hyphen using the current culture's number format, so 1.5
        /// and 2 give "1.5-2" where the decimal separator is a dot.
        /// </summary>
        public override string GetStatKey()
        {
            return String.Format("{0}-{1}", SoftwareUnitsUsed, HardwareUnitsUsed);
        }
    }

    public class VMResourceInfo : ResourceInfo
    {
        public const string DefaultType = "VMResourceInfo";

        public VMResourceInfo()
        {
            Type = DefaultType;
        }

        public string VMType { get; set; }
        public int NumInstances { get; set; }
        public string PoolName { get; set; }
        public double PoolCreationTime { get; set; }
        public double PoolAllocationTime { get; set; }
        public int PoolDelayed { get; set; }
        public string JobName { get; set; }
        public double TimeS { get; set; }
        public string Queue { get; set; }

        /// <summary>
        /// A null Queue becomes an empty string, so the key is never null and all records without a
        /// queue share one key.
        /// </summary>
        public override string GetStatKey()
        {
            return Queue ?? "";
        }
    }

    public class SolverResourceInfo : ResourceInfo
    {
        public const string DefaultType = "SolverResourceInfo";

        public SolverResourceInfo()
        {
            Type = DefaultType;
        }

        public string Solver { get; set; }
        public int NumCores { get; set; }
        public double TimeS { get; set; }
        public string SolverVersion { get; set; }

        public override string GetStatKey()
        {
            return Solver ?? "";
        }
    }

    public class FileTransferResourceInfo : ResourceInfo
    {
        public const string DefaultType = "FileTransferResourceInfo";

        public FileTransferResourceInfo()
        {
            Type = DefaultType;
        }

        public string TransferType { get; set; }
        public double SizeMB { get; set; }
        public double RatioMBs { get; set; }
        public double TimeS { get; set; }

        public override string GetStatKey()
        {
            return TransferType ?? "";
        }
    }

    public class EncryptionResourceInfo : ResourceInfo
    {
        public const string DefaultType = "EncryptionResourceInfo";

        public EncryptionResourceInfo()
        {
            Type = DefaultType;
        }

        public string StorageReferenceString { get; set; }
        public string File { get; set; }
        public string Folder { get; set; }

        public List<string> ServiceKeys { get; set; }
        public string CertificateToDelete { get; set; }
        /// <summary>
        /// Returns the same fixed string for every instance, so all encryption records share a
        /// single key.
        /// </summary>
        public override string GetStatKey()
        {
            return "unused";
        }
    }


    /// <summary>
    /// Each value equals its name, but FileTransferResourceInfo.TransferType is a plain string, so
    /// nothing limits it to these values.
    /// </summary>
    public static class TransferType
    {
        public const string UploadFromDesktop = "UploadFromDesktop";
        public const string DownloadToComputeNode = "DownloadToComputeNode";
        public const string UploadFromComputeNode = "UploadFromComputeNode";
        public const string DownloadToDesktop = "DownloadToDesktop";
        public const string DownloadToPostNode = "DownloadToPostNode";

    }

}
