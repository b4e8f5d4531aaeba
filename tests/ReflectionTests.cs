/*
 * Checks that CloneList, given an array, returns an ArrayList holding the same items in order.
 */
using System.Collections;

namespace BetterSpawnsPlus.Server.Tests;

public class ReflectionTests
{
    [Fact]
    public void CloningAnArrayFallsBackToAnArrayList()
    {
        var clone = BSPReflection.CloneList(new[] { "normal", "hard" });

        Assert.IsType<ArrayList>(clone);
        Assert.Equal(new[] { "normal", "hard" }, clone.Cast<string>());
    }
}
