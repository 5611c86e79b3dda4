/*
 * Harmony patches pass game events (noise, damage, loot breaking, extraction) to every live mimic
 * in MimicEnemy.All, skipping destroyed entries. On clients each patch returns early, so only the
 * host or single player drives mimic reactions.
 */
using Photon.Pun;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace LivingDouble;
public sealed partial class MimicEnemy:MonoBehaviour
{
 /// <summary>
 /// Item and Light share Deliver's value, so they compare equal to Deliver and to each other.
 /// </summary>
 private enum CarryPlan{Deliver,HideHead,Cart,Item=Deliver,Light=Deliver}
 private struct Heard{public float At,Seconds;public bool Question;public float[] Print;}
}
/// <summary>
/// Each mimic receives the noise position and the second SetInvestigate argument.
/// </summary>
[HarmonyPatch(typeof(EnemyDirector),"SetInvestigate")]
internal static class NoisePatch{static void Postfix(Vector3 __0,float __1){if(!SemiFunc.IsMasterClientOrSingleplayer())return;foreach(var m in MimicEnemy.All)if(m)m.HeardNoise(__0,__1);}}
/// <summary>
/// The mimic may rewrite the damage via FilterHurt; returning false when it drops to zero or below
/// skips the original Hurt entirely.
/// </summary>
[HarmonyPatch(typeof(EnemyHealth),"Hurt")]
internal static class HurtPatch{static bool Prefix(EnemyHealth __instance,ref int __0,Vector3 __1){if(!SemiFunc.IsMasterClientOrSingleplayer()||!__instance)return true;var m=__instance.GetComponent<MimicEnemy>();if(m)__0=m.FilterHurt(__0,__1);return __0>0;}}
/// <summary>
/// Only the host hands live mimics a piece of loot breaking.
/// </summary>
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector),"Break")]
internal static class BreakPatch{static void Postfix(PhysGrabObjectImpactDetector __instance,Vector3 __1){if(!SemiFunc.IsMasterClientOrSingleplayer()||!__instance)return;var item=__instance.GetComponent<PhysGrabObject>();foreach(var m in MimicEnemy.All)if(m)m.ReactToBreak(item,__1);}}
/// <summary>
/// Only the host hands live mimics a completed extraction.
/// </summary>
[HarmonyPatch(typeof(ExtractionPoint),"CompleteExtraction")]
internal static class ExtractionPatch{static void Postfix(){if(!SemiFunc.IsMasterClientOrSingleplayer())return;foreach(var m in MimicEnemy.All)if(m)m.ReactToExtraction();}}
