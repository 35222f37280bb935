/*
 * Keeps one modeless window and its view model tied to the active drawing, and carries out the
 * view model's requests in AutoCAD. Show builds both once, wires the pick, show and remember
 * callbacks, attaches to the current document's database events and restores the workbook link
 * saved in the drawing. Database events only raise a flag; the window's Activated handler
 * re-collects when the flag is set, then syncs from Excel. Picking and zooming need a command
 * context, so they are queued as _VOR_PICK and _VOR_SHOW, whose handlers read the static state
 * kept here. Closing the window detaches every handler and clears the fields, so the next Show
 * starts fresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Vor.Acad.Services;
using Vor.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Vor.Acad
{
    /// <summary>Owns the single palette window: collection, picking, linking, syncing, auto-refresh.</summary>
    internal static class WindowHost
    {
        /// <summary>
        /// Null while no window is open; Show checks it to choose between re-activating and
        /// building.
        /// </summary>
        private static UI.VorWindow _window;
        private static UI.VorViewModel _vm;
        /// <summary>
        /// The document whose database events are subscribed; only Attach changes it.
        /// </summary>
        private static Document _doc;
        /// <summary>
        /// Ids from the last pick. Every Attach resets it to empty, so a selection never carries
        /// over to another drawing.
        /// </summary>
        private static List<ObjectId> _selection = new();
        /// <summary>
        /// Result of the last collection, which RequestShow uses to map a group back to its object
        /// ids; cleared on close.
        /// </summary>
        private static Collected _last;
        /// <summary>
        /// Set by database events, and consumed and cleared when the window is activated.
        /// </summary>
        private static bool _drawingChanged;

        public static void Show()
        {
            // A repeated VOR restores a minimised window and brings it to the front instead of
            // creating a second one.
            if (_window != null)
            {
                if (_window.WindowState == System.Windows.WindowState.Minimized) _window.WindowState = System.Windows.WindowState.Normal;
                _window.Activate();
                return;
            }
            // LicenseDenied yields null while use is allowed, and the denial text otherwise.
            // Collect is a delegate, so the view model starts collection with its own option
            // values.
            _vm = new UI.VorViewModel
            {
                LicenseView = new PrilaRel.Shared.Licensing.LicensePanel(VorService.License, "ВОР в Excel",
                    m => { if (_vm != null) _vm.Status = m; },
                    "После пробного периода данные чертежа видны, а запись в книгу Excel доступна с лицензией."),
                LicenseDenied = () => VorService.License.CanUse ? null : VorService.License.DenyReason(),
                Collect = (selection, nested, closed, visible, scale) => Collect(selection, nested, closed, visible, scale),
            };
            _vm.PickRequested += Pick;
            _vm.ShowRequested += RequestShow;
            _vm.BookRemembered += Remember;

            _window = new UI.VorWindow(_vm);
            ApplyTheme();
            Application.SystemVariableChanged += ThemeChanged;
            Application.DocumentManager.DocumentActivated += DocumentActivated;
            _window.Activated += (s, e) =>
            {
                // Re-collecting stamps the drawing with a new cache signature, which would look
                // like another change — clear the flag first or this becomes a refresh loop.
                if (_drawingChanged) { _drawingChanged = false; _vm.Recollect(); }
                // Runs on every activation, whether or not the drawing changed.
                _vm.SyncFromExcel();
            };
            _window.Closed += (s, e) =>
            {
                // Removes the application handlers, and Attach(null) detaches the database
                // handlers, so no event reaches a closed window.
                Application.SystemVariableChanged -= ThemeChanged;
                Application.DocumentManager.DocumentActivated -= DocumentActivated;
                Attach(null);
                _window = null; _vm = null; _last = null;
            };

            // Attach must run before Recollect so that Collect has a document to read.
            Attach(Application.DocumentManager.MdiActiveDocument);
            _vm.Recollect();
            Application.ShowModelessWindow(_window);

            // The link survives inside the drawing: reopening it puts the set-up screen straight back.
            var stored = DrawingStore.Load(_doc.Database);
            // The stored link is restored only when the file still exists on disk.
            if (!string.IsNullOrEmpty(stored.Path) && File.Exists(stored.Path))
            {
                _vm.RememberedBook = stored.Path;
                _vm.RememberedSheet = stored.Sheet;
            }
        }

        public static void CloseAll()
        {
            if (_window == null) return;
            // The view model closes its workbook before the window closes and its Closed handler
            // clears the state.
            _vm.CloseBook();
            _window.Close();
        }

        // --- document tracking --------------------------------------------------
        private static void Attach(Document doc)
        {
            // Handlers come off the previous database before the switch, so only one drawing can
            // raise the change flag.
            if (_doc != null)
            {
                var old = _doc.Database;
                old.ObjectAppended -= Changed;
                old.ObjectModified -= Changed;
                old.ObjectErased -= Erased;
            }
            _doc = doc;
            _selection = new List<ObjectId>();
            if (doc == null) return;

            doc.Database.ObjectAppended += Changed;
            doc.Database.ObjectModified += Changed;
            doc.Database.ObjectErased += Erased;

            _vm.DrawingName = Path.GetFileName(doc.Name);
            int units = 0;
            // If INSUNITS cannot be read, units stays 0 and is passed to Contour.UnitScale like
            // any other code.
            try { units = Convert.ToInt32(Application.GetSystemVariable("INSUNITS")); } catch (Exception) { }
            _vm.SetUnitByScale(Contour.UnitScale(units));
        }

        // Flag only: AutoCAD fires these for every object it reads while collecting, so reacting
        // here would loop — re-collect stamps bookkeeping (first-seen dates, cache signature)
        // back into the same database. The actual refresh happens when the user looks at the window.
        private static void Changed(object sender, ObjectEventArgs e) => _drawingChanged = true;

        private static void Erased(object sender, ObjectErasedEventArgs e) => _drawingChanged = true;

        private static void DocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            // Returns when the window is closed or the already attached drawing is activated
            // again.
            if (_vm == null || e.Document == null || e.Document == _doc) return;
            Attach(e.Document);
            // Attach has just emptied the selection, so selection scope switches to the whole
            // drawing; in whole-drawing scope the method re-collects directly.
            if (_vm.SelectionScope) _vm.AllScope = true;
            else _vm.Recollect();
            _vm.Status = $"Данные взяты из чертежа «{_vm.DrawingName}».";
        }

        // --- collection ---------------------------------------------------------
        private static Takeoff Collect(bool selection, bool nested, bool closedInLengths, bool visibleOnly, double scale)
        {
            // With no attached drawing, returns an empty Takeoff that carries the requested scale.
            if (_doc == null) return new Takeoff(scale);
            var opts = new CollectOptions
            {
                Nested = nested,
                ClosedInLengths = closedInLengths,
                VisibleOnly = visibleOnly,
                UnitScale = scale,
            };
            // Selection scope passes only the picked ids that are not null and not erased;
            // whole-drawing scope leaves ids null.
            var ids = selection ? _selection.Where(id => !id.IsNull && !id.IsErased).ToList() : null;
            // The result is kept so that RequestShow can later find the objects behind a group.
            _last = Collector.Collect(_doc.Database, ids, opts);
            return _last.Takeoff;
        }

        // --- picking ------------------------------------------------------------
        private static void Pick()
        {
            if (_doc == null || _vm == null) return;
            _vm.Status = "Выберите объекты в чертеже и нажмите Enter (Esc — отмена).";
            try { Application.MainWindow.Focus(); } catch (Exception) { }
            // The underscore prefix and trailing space submit the command as typed input; AutoCAD
            // then runs PickInCommand.
            _doc.SendStringToExecute("_VOR_PICK ", true, false, false);
        }

        /// <summary>Runs as a command of its own, so the picking prompt is allowed here.</summary>
        public static void PickInCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (_vm == null || doc == null) return;
            // Re-attaches when the user switched drawings between the request and the command.
            if (doc != _doc) Attach(doc);
            var res = doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nОбъекты для подсчёта в «ВОР в Excel»: " });
            // A cancelled or failed prompt leaves the previous selection untouched.
            if (res.Status != PromptStatus.OK) { _vm.PickCancelled(); _vm.Status = "Выбор отменён."; }
            else
            {
                // The new pick replaces the old one. N0 groups digits by the current culture, so
                // 1234 prints with a thousands separator.
                _selection = res.Value.GetObjectIds().ToList();
                _vm.SetSelection(_selection.Count);
                _vm.Status = $"Выбрано объектов: {_selection.Count:N0}.";
            }
            try { _window?.Activate(); } catch (Exception) { }
        }

        /// <summary>"Show in drawing" — zooms to one group's objects and selects them.</summary>
        private static ObjectId[] _pendingShow;

        private static void RequestShow(SourceKey key, bool suspicious)
        {
            if (_doc == null || _last == null) return;
            // Erased ids are dropped. If none remain, the status says so and nothing is queued.
            var ids = _last.Of(key, suspicious).Where(id => !id.IsErased).ToArray();
            if (ids.Length == 0) { _vm.Status = "Нет объектов для показа."; return; }
            // SendStringToExecute cannot carry arguments, so the group is handed over the same way the
            // pick is: remembered here, consumed when the command actually runs. Passing args as text
            // is unsafe anyway — block names and labels may contain spaces and quotes.
            _pendingShow = ids;
            _vm.Status = $"{key.Title}: выделено объектов {ids.Length:N0}.";
            Application.MainWindow.Focus();
            _doc.SendStringToExecute("_VOR_SHOW ", true, false, false);
        }

        public static void ShowPending()
        {
            // The pending ids are taken and cleared first, so each request is consumed once even
            // if zooming later fails.
            var ids = _pendingShow;
            _pendingShow = null;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (ids == null || doc == null) return;

            var ed = doc.Editor;
            var ext = new Extents3d();
            bool any = false;
            // A read-only open-close transaction gathers extents. An object whose extents throw an
            // AutoCAD exception is skipped.
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in ids)
                {
                    try
                    {
                        var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null) continue;
                        ext.AddExtents(e.GeometricExtents);
                        any = true;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                }
                tr.Commit();
            }
            // Zooms only when at least one extent was gathered, but selects the ids either way.
            if (any) Zoom(ed, ext);
            ed.SetImpliedSelection(ids);
        }

        private static void Zoom(Editor ed, Extents3d ext)
        {
            try
            {
                using var view = ed.GetCurrentView();
                // Inverts the view's plane-to-world transform, moved to the target and turned by
                // the twist, to bring world extents into view coordinates.
                var m = (Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) *
                         Matrix3d.Displacement(view.Target - Point3d.Origin) *
                         Matrix3d.PlaneToWorld(view.ViewDirection)).Inverse();
                var e = ext;
                e.TransformBy(m);
                // The 1e-6 floor avoids division by zero for a point, or for extents flat along
                // one view axis.
                double w = Math.Max(e.MaxPoint.X - e.MinPoint.X, 1e-6);
                double h = Math.Max(e.MaxPoint.Y - e.MinPoint.Y, 1e-6);
                double ratio = view.Width / view.Height;
                // For example, extents 100×10 in a 2:1 view give w/h = 10 > 2, so h becomes 50;
                // the 1.25 margin then yields 125×62.5.
                if (w / h > ratio) h = w / ratio; else w = h * ratio;   // keep the view's proportions
                view.Width = w * 1.25;
                view.Height = h * 1.25;
                // Centres the view on the middle of the transformed extents, in view coordinates.
                view.CenterPoint = new Autodesk.AutoCAD.Geometry.Point2d(
                    (e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2);
                ed.SetCurrentView(view);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Updates the view model at once, then writes the link into the drawing; any failure in
        /// the write is dropped.
        /// </summary>
        private static void Remember(string path, string sheet)
        {
            if (_vm != null) { _vm.RememberedBook = path; _vm.RememberedSheet = sheet; }
            if (_doc == null) return;
            try
            {
                var stored = DrawingStore.Load(_doc.Database);
                // Skips the write when the same path (ignoring case) and sheet are already stored,
                // which leaves the database unmodified.
                if (string.Equals(stored.Path, path, StringComparison.OrdinalIgnoreCase) && stored.Sheet == sheet) return;
                // Writing from the palette runs outside a command, so the document must be locked
                // for the save.
                using (_doc.LockDocument()) DrawingStore.Save(_doc.Database, path, sheet);
            }
            catch (Exception) { }
        }

        // --- theme --------------------------------------------------------------
        private static void ThemeChanged(object sender, SystemVariableChangedEventArgs e)
        {
            // Only a COLORTHEME change triggers re-theming; every other system variable is
            // ignored.
            if (string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase)) ApplyTheme();
        }

        private static void ApplyTheme()
        {
            bool dark;
            // A COLORTHEME of 0 means the dark theme; if the variable cannot be read, dark is
            // assumed.
            try { dark = Convert.ToInt32(Application.GetSystemVariable("COLORTHEME")) == 0; }
            catch (Exception) { dark = true; }
            _window?.ApplyTheme(dark);
        }
    }
}
