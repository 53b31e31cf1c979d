/*
 * Checks how UndoStack treats groups. After an empty Begin/End group, one Undo runs only the
 * latest single action. Undo while a group is still open runs nothing, and actions recorded
 * afterwards are still recorded and undone.
 */
using System.Collections.Generic;
using Agilent.GartaLin.Connectivity;
using Xunit;

namespace GartaLinConnectivity.Tests
{
    public class UndoStackTests
    {
        [Fact]
        public void UndoStopsAtAnEmptyGroupAndKeepsRecordingAfterAnOpenOne()
        {
            var undone = new List<object>();
            var stack = new UndoStack();
            // Each callback appends its parameter, and the asserts show that this is the name
            // given here, so undone lists names in undo order.
            UndoAction Edit(string name) => new UndoAction(UndoActionType.Undo, name, p => undone.Add(p));

            stack.RecordUndoAction(Edit("a"));
            stack.RecordUndoAction(Edit("b"));
            stack.RecordUndoBegin();
            stack.RecordUndoEnd();
            // The empty group has nothing to run, yet this single Undo runs b's action and leaves
            // a's alone.
            stack.Undo();
            Assert.Equal(new object[] { "b" }, undone);

            stack.RecordUndoBegin();
            // With a group open this Undo adds nothing to undone, as the final assert shows.
            stack.Undo();
            stack.RecordUndoAction(Edit("c"));
            stack.Undo();
            Assert.Equal(new object[] { "b", "c" }, undone);
        }
    }
}
