using Photon.Pun;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace LivingDouble;
public sealed partial class MimicEnemy:MonoBehaviour
{
 private enum CarryPlan{Deliver,HideHead,Cart,Item=Deliver,Light=Deliver}
 private struct Heard{public float At,Seconds;public bool Question;public float[] Print;}
}
/// <summary>
/// Only the host relays noises to live mimics.
/// </summary>
[HarmonyPatch(typeof(EnemyDirector),"SetInvestigate")]
internal static class NoisePatch{static void Postfix(Vector3 __0,float __1){if(!SemiFunc.IsMasterClientOrSingleplayer())return;foreach(var m in MimicEnemy.All)if(m)m.HeardNoise(__0,__1);}}
/// <summary>
/// Returning false skips the original Hurt, dropping hits filtered to zero or below; clients run it
/// unfiltered.
/// </summary>
[HarmonyPatch(typeof(EnemyHealth),"Hurt")]
internal static class HurtPatch{static bool Prefix(EnemyHealth __instance,ref int __0,Vector3 __1){if(!SemiFunc.IsMasterClientOrSingleplayer()||!__instance)return true;var m=__instance.GetComponent<MimicEnemy>();if(m)__0=m.FilterHurt(__0,__1);return __0>0;}}
