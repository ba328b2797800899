/*
 * Checks that removing a nested If through its own End If leaves the outer If block well formed,
 * using the range StepBlocks reports.
 */
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.Core;

public class StepBlocksTests
{
    [Fact]
    public void Removing_an_If_nested_in_another_takes_its_End_If_and_leaves_the_outer_block_whole()
    {
        var steps = new List<BoothAction>
        {
            new() { Type = ActionType.If }, new() { Type = ActionType.If }, new() { Type = ActionType.TriggerCapture },
            new() { Type = ActionType.EndIf }, new() { Type = ActionType.TriggerPrint }, new() { Type = ActionType.EndIf },
        };

        // The range the screen editor's Remove takes: the If through its End If.
        const int inner = 1;
        // UnitAt(steps, 1).Last is 3, the inner End If, so the count is 3 - 1 + 1 = 3 and indexes
        // 1 to 3 go.
        steps.RemoveRange(inner, StepBlocks.UnitAt(steps, inner).Last - inner + 1);

        Assert.Equal([ActionType.If, ActionType.TriggerPrint, ActionType.EndIf], steps.Select(s => s.Type));
        // The outer If at index 0 now ends at index 2.
        Assert.Equal(2, StepBlocks.BlockAt(steps, 0)!.End);
    }
}
