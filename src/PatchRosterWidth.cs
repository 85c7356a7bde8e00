using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Replaces each `160f` constant in `WidgetRoster.OnSetContextMenu` with the configured
/// maximum roster width, never less than 160.
/// </summary>
[HarmonyPatch(typeof(WidgetRoster), "OnSetContextMenu")]
internal static class PatchRosterWidth
{
	/// <summary>
	/// The floor keeps every replaced value at 160 or more; Max returns int, converted to float.
	/// </summary>
	static float Max() { return Mathf.Max(160, PortraitFixPlugin.RosterMax.Value); }

	static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
	{
		foreach (var instruction in instructions)
		{
			// Every 160f in the method is replaced, not only widths. The call takes no arguments
			// and pushes one float, as the constant did.
			if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float f && f == 160f)
			{
				yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PatchRosterWidth), nameof(Max)));
				continue;
			}

			yield return instruction;
		}
	}
}
