/*
 * Runs one fresh database through DrawingStore in order: Load before any save, then Save and Load,
 * then a second Save with a null path, asserting the path and sheet each time.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Vor.Acad.Services;
using Xunit;

namespace Vor.Tests.Acad;

public class DrawingStoreTests
{
    [Fact]
    public void SaveThenLoadOverwritesAndAMissingRecordGivesNulls()
    {
        var db = new Database(true, true);
        // A new database has no stored record yet, so Load gives null for both values.
        Assert.Equal(((string?)null, (string?)null), DrawingStore.Load(db));

        DrawingStore.Save(db, @"C:\ВОР\смета.xlsx", "Лист1");
        Assert.Equal((@"C:\ВОР\смета.xlsx", "Лист1"), DrawingStore.Load(db));

        // The second save replaces the record; a null path comes back empty.
        DrawingStore.Save(db, null, "Лист2");
        Assert.Equal(("", "Лист2"), DrawingStore.Load(db));
    }
}
