/*
 * Two charge moments; default(ChargeMoment) is WhenTheSessionFinishes, the first member.
 */
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

public enum ChargeMoment { WhenTheSessionFinishes, AsSoonAsItIsApproved }
