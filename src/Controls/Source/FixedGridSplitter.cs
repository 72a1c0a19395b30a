namespace Disc2Device.Controls.Source {
    public class FixedGridSplitter : System.Windows.Controls.GridSplitter {
        private System.Windows.Controls.RowDefinition row2;
        private double savedMaxLength = 0;

        static FixedGridSplitter() {
            // Creating a GridSplitter first makes sure the base class's static setup has run
            // before the class handlers below are registered.
            new System.Windows.Controls.GridSplitter();
            System.Windows.EventManager.RegisterClassHandler(typeof(FixedGridSplitter), System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(OnDragCompleted));
            System.Windows.EventManager.RegisterClassHandler(typeof(FixedGridSplitter), System.Windows.Controls.Primitives.Thumb.DragStartedEvent, new System.Windows.Controls.Primitives.DragStartedEventHandler(OnDragStarted));
        }

        private static void OnDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) {
            ((FixedGridSplitter)sender).OnDragStarted(e);
        }

        private static void OnDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
            ((FixedGridSplitter)sender).OnDragCompleted(e);
        }

        /// <summary>
        /// Takes effect only when the splitter is a direct child of a Grid; otherwise the drag runs
        /// without a cap.
        /// </summary>
        private void OnDragStarted(System.Windows.Controls.Primitives.DragStartedEventArgs e) {
            System.Windows.Controls.Grid grid = this.Parent as System.Windows.Controls.Grid;
            if (grid == null) {
                return;
            }
            int splitterRow = (int)this.GetValue(System.Windows.Controls.Grid.RowProperty);
            // Assumes the splitter sits between two rows; a splitter in the first or last row
            // makes these indexes fall outside RowDefinitions.
            System.Windows.Controls.RowDefinition row1 = grid.RowDefinitions[splitterRow - 1];
            row2 = grid.RowDefinitions[splitterRow + 1];
            // Keeps the lower row's own MaxHeight so the drag-only cap can be undone when the drag
            // completes.
            savedMaxLength = row2.MaxHeight;
            // Caps the lower row so that the upper row can shrink no further than its MinHeight:
            // with rows of 200 and 100 and a MinHeight of 50, the lower row may grow to 250.
            double maxHeight = row1.ActualHeight + row2.ActualHeight - row1.MinHeight;
            row2.MaxHeight = maxHeight;
        }

        private void OnDragCompleted(System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
            // Restores the saved limit; a drag that started outside a Grid set no row2 and no cap.
            if (row2 == null) {
                return;
            }
            row2.MaxHeight = savedMaxLength;
            row2 = null;
        }
    }
}
