using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using uFDI.Infrastructure.DeviceAccess;

namespace uFdiDtm.DataContracts
{
    /// <summary>Why the communication of a package instance is disabled.</summary>
    public enum DisableReason
    {
        CommunicationReleased,
        CommunicationAborted
    }

    /// <summary>The subscription the server created, with the update rate it granted.</summary>
    [DataContract]
    public class SubscriptionData
    {
        [DataMember]
        public SubscriptionId SubscriptionId { get; set; }

        [DataMember]
        public uint RevisedUpdateRate { get; set; }
    }

    /// <summary>A parameter that failed to be committed, written or validated.</summary>
    [DataContract]
    public class FailedParameter
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public StatusCode StatusCode { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
    }

    /// <summary>The outcome of committing an edit context.</summary>
    [DataContract]
    public class CommitResult
    {
        [DataMember]
        public StatusCode ResultCode { get; set; }

        [DataMember]
        public List<FailedParameter> FailedParameters { get; set; } = new List<FailedParameter>();
    }

    /// <summary>A set of parameter values that the package offers to apply.</summary>
    [DataContract]
    public class Template
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }
    }

    /// <summary>Selects the dataset parameters to get; no names selects all.</summary>
    [DataContract]
    public class ParameterFilter
    {
        [DataMember]
        public List<string> Names { get; set; } = new List<string>();
    }

    /// <summary>A parameter of the offline dataset.</summary>
    [DataContract]
    public class FdiParameter
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public string Unit { get; set; }
    }

    /// <summary>The outcome of setting one parameter of the offline dataset.</summary>
    [DataContract]
    public class SetParameterResult
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public StatusCode StatusCode { get; set; }
    }
}

namespace uFdiDtm.DataContracts.ActionManagement
{
    /// <summary>A builtin request of a running method (acknowledge, info, input, select, delay, abort).</summary>
    [DataContract]
    public class BuiltinArgs
    {
        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public Guid TransactionId { get; set; }

        [DataMember]
        public string RequestType { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string NodePath { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public List<string> Options { get; set; } = new List<string>();

        [DataMember]
        public uint Delay { get; set; }
    }

    /// <summary>The answer to a builtin request.</summary>
    [DataContract]
    public class ActionResponseInfo
    {
        [DataMember]
        public bool Abort { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}

namespace uFdiDtm.DataContracts.UpDownload
{
    /// <summary>A question asked while uploading or downloading.</summary>
    [DataContract]
    public class DialogRequest
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public List<string> Buttons { get; set; } = new List<string>();
    }

    /// <summary>The answer to a dialog request: the index of the button chosen.</summary>
    [DataContract]
    public class DialogResponse
    {
        [DataMember]
        public int SelectedButton { get; set; }
    }

    [DataContract]
    public class UploadResult
    {
        [DataMember]
        public StatusCode ResultCode { get; set; }

        [DataMember]
        public List<FailedParameter> FailedParameters { get; set; } = new List<FailedParameter>();
    }

    [DataContract]
    public class DownloadResult
    {
        [DataMember]
        public StatusCode ResultCode { get; set; }

        [DataMember]
        public List<FailedParameter> FailedParameters { get; set; } = new List<FailedParameter>();
    }
}

namespace uFdiDtm.DataContracts.Catalog
{
    /// <summary>A package of the repository.</summary>
    [DataContract]
    public class CatalogItem
    {
        [DataMember]
        public string PackageId { get; set; }

        [DataMember]
        public string DeviceTypeId { get; set; }

        [DataMember]
        public string Manufacturer { get; set; }

        [DataMember]
        public string DeviceModel { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string PackagePath { get; set; }

        /// <summary>The device's name as a user reads it.</summary>
        public string GetDeviceName()
        {
            return string.Format("{0} {1}", this.Manufacturer, this.DeviceModel);
        }
    }

    /// <summary>A UIP of a package, its files zipped.</summary>
    [DataContract]
    public class UipDownloadResult
    {
        [DataMember]
        public Guid Uuid { get; set; }

        [DataMember]
        public string Style { get; set; }

        [DataMember]
        public byte[] UipStream { get; set; }

        /// <summary>The UIP's entry file (its start element) among the files of UipStream.</summary>
        [DataMember]
        public string StartElementName { get; set; }

        /// <summary>The CPU the package names for the UIP (x86); null when it names none (MSIL).</summary>
        [DataMember]
        public string CpuInformation { get; set; }
    }
}

namespace uFdiDtm.DataContracts.Communication
{
    /// <summary>A HART command frame that the server asks the client to send to the device.</summary>
    [DataContract]
    public class CSTransactionRequest
    {
        [DataMember]
        public byte CommandNumber { get; set; }

        [DataMember]
        public byte[] Data { get; set; }
    }

    /// <summary>The device's answer to a transaction request.</summary>
    [DataContract]
    public class CSTransactionResponse
    {
        [DataMember]
        public byte CommandNumber { get; set; }

        [DataMember]
        public byte ResponseCode { get; set; }

        [DataMember]
        public byte[] Data { get; set; }
    }
}

namespace uFdiDtm.DataContracts.PackageInstanceManagement
{
    /// <summary>What LoadPackageInstance loads: a package of the repository for a device.</summary>
    [DataContract]
    public class LoadPackageInfo
    {
        [DataMember]
        public string PackageId { get; set; }

        [DataMember]
        public string PackageRepositoryPath { get; set; }

        [DataMember]
        public string DeviceVariant { get; set; }

        [DataMember]
        public string LanguageId { get; set; }
    }

    /// <summary>A root menu the package offers to its users.</summary>
    [DataContract]
    public class EntryPoint
    {
        [DataMember]
        public string RootMenuPath { get; set; }

        [DataMember]
        public string Label { get; set; }
    }

    /// <summary>A loaded package instance.</summary>
    [DataContract]
    public class PackageInstanceInfo
    {
        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public List<EntryPoint> EntryPoints { get; set; } = new List<EntryPoint>();
    }

    /// <summary>The device variants of a package.</summary>
    [DataContract]
    public class ComponentFolder
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<string> Variants { get; set; } = new List<string>();
    }
}
