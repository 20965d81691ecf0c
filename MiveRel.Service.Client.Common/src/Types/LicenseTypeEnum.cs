using System.ComponentModel.DataAnnotations;

namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Members carry implicit values from 0 upward in declaration order, so inserting or reordering
    /// entries changes the number of every later tier. Any stored or transmitted value would then
    /// map to a different license. Several summaries repeat the same product text, so the member
    /// name, not the summary, distinguishes tiers. New tiers belong at the end.
    /// </summary>
    public enum LicenseTypeEnum
    {
        /// <summary>
        /// MiveRel Virtual SAN Free (STANDARD/SERVER/ENTERPRISE)
        /// </summary>
        Free,
        /// <summary>
        /// MiveRel Virtual SAN Server
        /// </summary>
        Server,
        /// <summary>
        /// MiveRel Virtual Tape Library - 10 tapes
        /// </summary>
        VTL,
        /// <summary>
        /// MiveRel Virtual SAN Enterprise Limited
        /// </summary>
        EntLim,
        /// <summary>
        /// MiveRel Virtual SAN Enterprise Unlimited
        /// </summary>
        EntUnlim,
        /// <summary>
        /// MiveRel Virtual SAN Enterprise HA Limited
        /// </summary>
        EntHaLim,
        /// <summary>
        /// MiveRel Virtual SAN Enterprise HA Unlimited
        /// </summary>
        EntHaUnlim,
        /// <summary>
        /// Custom MiveRel Virtual SAN licensing tier (STANDARD/SERVER/ENTERPRISE)
        /// </summary>
        Custom,
        /// <summary>
        /// MiveRel Virtual SAN Unlimited
        /// </summary>
        Unlim,
        /// <summary>
        /// MiveRel Native SAN for Hyper-V Free
        /// </summary>
        NativeSanFree,
        /// <summary>
        /// MiveRel Native SAN for Hyper-V Paid
        /// </summary>
        HaNativeSan,
        /// <summary>
        /// MiveRel Native SAN for Hyper-V Free
        /// </summary>
        HaForHyperVFree,
        /// <summary>
        /// MiveRel Native SAN for Hyper-V Paid
        /// </summary>
        HaForHyperV,
        /// <summary>
        /// MiveRel Virtual SAN Free for vSphere
        /// </summary>
        HaForEsxiFree,
        /// <summary>
        /// MiveRel Virtual SAN for vSphere
        /// </summary>
        HaForEsxi,
        /// <summary>
        /// MiveRel Virtual SAN Enterprise HA Plus Async Replica Unlimited
        /// </summary>
        HaPlusAsyncReplica,
        /// <summary>
        /// MiveRel Virtual HCA for Hyper-V Unlimited
        /// </summary>
        HaForHyperVVMFree,
        /// <summary>
        /// MiveRel Virtual SAN Unlimited Free v2.0
        /// </summary>
        Ha2Free,
        /// <summary>
        /// MiveRel Virtual SAN for Linux
        /// </summary>
        CoreFree,
        /// <summary>
        /// MiveRel Virtual SAN for Linux Trial
        /// </summary>
        CoreTrial,
        /// <summary>
        /// MiveRel Virtual Tape Library 
        /// </summary>
        VTLOnly,
        /// <summary>
        /// MiveRel Virtual Tape Library as VSA for vSphere
        /// </summary>
        VsaForEsx,
        /// <summary>
        /// MiveRel Virtual SAN Unlimited Free v2.0
        /// </summary>
        HaVirtualSanFree,
        /// <summary>
        /// MiveRel VTL with Wasabi Controller
        /// </summary>
        VtlWasabi,
        /// <summary>
        /// MiveRel VTL with Backblaze B2 Controller
        /// </summary>
        VtlB2,
        /// <summary>
        /// MiveRel Tape Redirector
        /// </summary>
        TapeRedirector,
        /// <summary>
        /// MiveRel VSA Free Standalone
        /// </summary>
        VsaFreeStandalone,
        /// <summary>
        /// MiveRel VSAN for NVMe-oF Initiator Community
        /// </summary>
        NvmfInitiatorCom
    }
}
