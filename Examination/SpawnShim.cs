using System;
using System.Reflection;
using BoneLib;
using UnityEngine;

namespace Examination
{
    // Looks up BoneLib's SpawnCrate overloads at runtime and invokes the first
    // 7-parameter one that takes a barcode string and a rotation.
    public static class SpawnShim
    {
        /// <summary>
        /// If no overload matches, nothing is spawned and no warning is logged; callers get no
        /// signal.
        /// </summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation,
            Vector3 scale, bool ignoreCollision, Action<GameObject> callback,
            Action<GameObject> postCallback)
        {
            try
            {
                MethodInfo[] methods = typeof(HelperMethods).GetMethods();
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo m = methods[i];
                    if (m.Name != "SpawnCrate") continue;
                    ParameterInfo[] ps = m.GetParameters();
                    // Only 7-parameter overloads are tried; within them, the first whose parameter
                    // 0 is a string and parameter 2 a Quaternion is invoked, and the loop stops
                    // there.
                    if (ps.Length == 7)
                    {
                        try
                        {
                            if (ps[0].ParameterType == typeof(string)
                                && ps[2].ParameterType == typeof(Quaternion))
                            {
                                m.Invoke(null, new object[] { barcode, position, rotation, scale,
                                    ignoreCollision, callback, postCallback });
                                return;
                            }
                        }
                        // Only the parameter checks are skipped over; a failing spawn reaches the warning below.
                        catch (Exception e) when (e is not TargetInvocationException && e is not ArgumentException) { }
                    }
                }
            }
            catch (Exception ex)
            {
                Main.Instance?.LoggerInstance.Warning("Examination: spawn shim failed: " + ex.Message);
            }
        }
    }
}
