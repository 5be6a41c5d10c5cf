/*
 * Declares one process-wide static map from string keys to integer values.
 */
using System.Collections.Generic;

internal class HeightData
{
    internal static Dictionary<string, int> i;
}
