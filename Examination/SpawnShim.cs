/*
 * Spawns a crate by barcode through whichever SpawnCrate overload on HelperMethods matches at
 * runtime, passing all seven arguments in order. If no overload matches, the call does nothing and
 * logs nothing.
 */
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
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation,
            Vector3 scale, bool ignorePolicy, Action<GameObject> spawnAction,
            Action<GameObject> despawnAction)
        {
            try
            {
                // GetMethods with no binding flags returns public instance and static methods, so
                // the static SpawnCrate overloads are included; Invoke is then given a null
                // target.
                MethodInfo[] methods = typeof(HelperMethods).GetMethods();
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != "SpawnCrate") continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 7)
                    {
                        try
                        {
                            // Only the first and third parameter types are checked, so the other
                            // five arguments must fit the remaining parameters as given; if they
                            // don't, Invoke throws ArgumentException and the outer catch logs it.
                            if (parameters[0].ParameterType == typeof(string)
                                && parameters[2].ParameterType == typeof(Quaternion))
                            {
                                method.Invoke(null, new object[] { barcode, position, rotation, scale,
                                    ignorePolicy, spawnAction, despawnAction });
                                // Returning after the first successful call means at most one
                                // overload ever spawns a crate.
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
