/*
 * Hosts the explorer window. Each view change (wheel zoom, right-drag pan, left-drag box then
 * Enter or click, M reset, snapshot pick) updates the shared Mandelbrot bounds and then calls
 * Render, which fills a Bgr32 WriteableBitmap through mandelbrot.Render. Pixel positions are
 * turned into fractions of the image size before they reach Mandelbrot, and into plane coordinates
 * by linear mapping for the coordinate label. With J toggled on, plain mouse moves render a Julia
 * set whose constant is the plane point under the cursor. Render stays disabled until the
 * constructor finishes, and nulling bitmap forces the next render to allocate one at the current
 * image size.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WF = System.Windows.Forms;

using System.Runtime.InteropServices;

namespace MandelBrowser
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Fields

        private Mandelbrot mandelbrot = new Mandelbrot();// Mandelbrot Controller

        private JuliaSet juliaSet = new JuliaSet();
        private WriteableBitmap bitmapJulia = null;       // the WriteableBitmap used for drawing

        private WriteableBitmap bitmap = null;      // the WriteableBitmap used for drawing

        /// <summary>
        /// Replaced by GetRenderType whenever the combo box selection changes, and passed to every
        /// mandelbrot.Render call.
        /// </summary>
        private Mandelbrot.RenderType renderType = Mandelbrot.RenderType.CSharp;

        /// <summary>
        /// Bound as the snapshot list's items source, so Add and RemoveAt update the list view.
        /// </summary>
        private ObservableCollection<Snapshot> snapshots = new ObservableCollection<Snapshot>();

        /// <summary>
        /// Anchor for right-drag panning: set on press, then moved to each new position so every
        /// move pans only by the step since the last event.
        /// </summary>
        private Point lastMousePosition = new Point();
        /// <summary>
        /// Canvas position where the left-button selection began; the rectangle spans from here to
        /// the current mouse position.
        /// </summary>
        private Point selectStart = new Point();

        /// <summary>
        /// Toggled by the J key; while true, moves with no button pressed render the Julia set.
        /// </summary>
        private bool drawJulia = false;

        #endregion
        public MainWindow()
        {
            try
            {
                // Any Render triggered while the controls are filled in returns at once, because
                // disableRender keeps its initial true until the end of this block.
                InitializeComponent();
                procLabel.Content = Environment.ProcessorCount + " Cores";
                foreach(string name in Enum.GetNames(typeof(Mandelbrot.RenderType)))
                {
                    renderTypeBox.Items.Add(name);
                }
                // The first name in enum declaration order becomes the starting render type.
                renderTypeBox.SelectedItem = renderTypeBox.Items[0];
                snapView.DataContext = snapshots;
                snapView.ItemsSource = snapshots;

                mandelInfo.DataContext = mandelbrot;

                // Starts with no visible selection, so Return and rectangle clicks do nothing
                // until a drag begins.
                HideSelector();

                // From here on Render draws; an exception above leaves rendering disabled.
                disableRender = false;

                var ImageUri = new Uri("pack://application:,,,/Icon1.ico", UriKind.RelativeOrAbsolute);
                this.Icon = BitmapFrame.Create(ImageUri);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Exception: " + ex.ToString());
            }

            // Runs outside the try block, so an exception from it is not caught here.
            FixedPoint.Test();
        }
        /// <summary>
        /// True until the constructor has set up the controls; Render checks it first, RenderJulia
        /// does not.
        /// </summary>
        private bool disableRender = true;
        /// <summary>
        /// Makes the image a square as large as the panel's shorter side, e.g. an 800x600 panel
        /// gives 600x600, then renders at that size.
        /// </summary>
        private void Resize()
        {
            // Nulling both bitmaps makes Render and RenderJulia allocate new ones from the new
            // Width and Height instead of drawing into buffers of the old size.
            bitmap = null; // force new bitmap
            bitmapJulia = null;
            int s = (int)Math.Min(backPanel.ActualWidth, backPanel.ActualHeight);
            image.Width = s;
            image.Height = s;
            Render();
        }

        /// <summary>
        /// Render Mandelbrot 
        /// </summary>
        private void Render()
        {
            if (disableRender) return;
            int t0 = Environment.TickCount;
            try
            {
                // Sized from image.Width and Height, which Resize sets, not from the laid-out
                // size.
                if (bitmap == null) bitmap = new WriteableBitmap((int)image.Width, (int)image.Height, 96, 96, PixelFormats.Bgr32, null);
                #region render mandelbrot
                // The same slider value drives both the Mandelbrot and the Julia renders.
                ulong iter = Iterations();
                // Lock exposes BackBuffer for direct writes; it must be matched by Unlock before
                // WPF shows the changes.
                bitmap.Lock();  // Lock bitmap

                int w = (int)bitmap.Width;
                int h = (int)bitmap.Height;

                // The renderer gets the raw BackBuffer pointer and stride so it can write pixel
                // rows directly.
                mandelbrot.Render(w, h, bitmap.BackBuffer, bitmap.BackBufferStride, iter, renderType);

                // Marks the whole bitmap as changed, since every pixel is rewritten.
                bitmap.AddDirtyRect(new Int32Rect(0, 0, w, h));   // Specify the part of the bitmap containing new colours.
                bitmap.Unlock(); // Unlock bitmap - copies back internal buffer to window-bound buffer
                image.Source = bitmap;  // Display the bitmap

                // Casting to ulong drops the fraction, e.g. a zoom of 2.25 shows as 2.
                zoomLabel.Content = string.Format("Zoom={0}", (ulong)mandelbrot.Zoom);  // Display Zoom value
                #endregion
                #region update labels
                // Forces the four bound labels to re-read the new bounds from their sources after
                // the view changed.
                BindingExpressionBase expr = BindingOperations.GetBindingExpressionBase(leftLabel, Label.ContentProperty);
                expr.UpdateTarget();
                expr = BindingOperations.GetBindingExpressionBase(rightLabel, Label.ContentProperty);
                expr.UpdateTarget();
                expr = BindingOperations.GetBindingExpressionBase(topLabel, Label.ContentProperty);
                expr.UpdateTarget();
                expr = BindingOperations.GetBindingExpressionBase(bottomLabel, Label.ContentProperty);
                expr.UpdateTarget();
                #endregion
            }
            catch (Exception e)
            {
                string msg = "Exception: " + e.Message;
                Debug.WriteLine(msg);
                MessageBox.Show(msg);
            }
            finally
            {
                // Elapsed milliseconds cover the render and the label updates, and are shown even
                // when rendering failed.
                int t1 = Environment.TickCount;
                timeLabel.Content = (t1 - t0).ToString() + " ms";
                sizeLabel.Content = image.ActualWidth.ToString("F0") + "x" + image.ActualHeight.ToString("F0") + " pixels";
            }
        }

        /// <summary>
        /// Render Julia Set
        /// </summary>
        private void RenderJulia(double cx, double cy)
        {
            // cx and cy are the Julia constant in plane coordinates, not a pixel position.
            int t0 = Environment.TickCount;
            try
            {
                // Reused across mouse moves until Resize clears it, so each move only redraws
                // pixels.
                if (bitmapJulia == null) bitmapJulia = new WriteableBitmap((int)juliaImage.Width, (int)juliaImage.Height, 96, 96, PixelFormats.Bgr32, null);
                #region render JuliaSet
                ulong iter = Iterations();
                bitmapJulia.Lock();  // Lock bitmap

                int w = (int)bitmapJulia.Width;
                int h = (int)bitmapJulia.Height;

                // JuliaSet.Render maps each pixel column and row into its own bounds (by default
                // -2 to 2 on both axes), writing blue (0xFF) for escaping points and white for
                // points that reach the cap.
                juliaSet.Render(w, h, cx, cy, bitmapJulia.BackBuffer, bitmapJulia.BackBufferStride, iter);

                bitmapJulia.AddDirtyRect(new Int32Rect(0, 0, w, h));   // Specify the part of the bitmap containing new colours.
                bitmapJulia.Unlock(); // Unlock bitmap - copies back internal buffer to window-bound buffer
                juliaImage.Source = bitmapJulia;  // Display the bitmap

                #endregion
            }
            catch (Exception e)
            {
                string msg = "Exception: " + e.Message;
                Debug.WriteLine(msg);
                MessageBox.Show(msg);
            }
            finally
            {
                int t1 = Environment.TickCount;
                // Shares the timing label with Render, so whichever ran last is shown.
                timeLabel.Content = (t1 - t0).ToString() + " ms";
            }
        }

        /// <summary>
        /// Left-button release does nothing; zooming to a selection happens on Return or a click on
        /// the rectangle.
        /// </summary>
        private void image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // to much trouble making left button do pan
        }

        #region Central Pixel

        /// <summary>
        /// Wheel forward zooms in, backward zooms out, about the cursor given as a fraction of the
        /// image size: a cursor at (150, 300) on a 600x600 image passes (0.25, 0.5).
        /// </summary>
        private void image_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0) // Zoom in
            {
                // 2/3 and 1.5 are reciprocals, so the in and out steps use matching factors.
                mandelbrot.ScaleAt(2.0 / 3.0, 2.0 / 3.0, e.GetPosition(image).X / image.Width, e.GetPosition(image).Y / image.Height);   // Zoom in, centred around current mouse position
                Render();
            }
            else // Zoom Out
            {
                mandelbrot.ScaleAt(1.5, 1.5, e.GetPosition(image).X / image.Width, e.GetPosition(image).Y / image.Height);  // Zoom out, centred around current mouse position
                Render();
            }
        }
        #endregion

        /// <summary>
        /// Mouse drag (Right) - pan around
        /// Mouse drag (Left)  - area selection
        /// </summary>
        private void image_MouseMove(object sender, MouseEventArgs e)
        {
            double x, y;
            try
            {
                if (bitmap != null)
                {
                    x = e.GetPosition(image).X;
                    y = e.GetPosition(image).Y;
                    // Linear pixel-to-plane mapping: with a 600-pixel-wide bitmap spanning Left -2
                    // to Right 1, pixel 300 gives 300*3/600 - 2 = -0.5; row 0 maps to Bottom.
                    x = x * (mandelbrot.Right - mandelbrot.Left) / bitmap.Width + mandelbrot.Left;
                    y = y * (mandelbrot.Top - mandelbrot.Bottom) / bitmap.Height + mandelbrot.Bottom;
                    coordLabel.Content = string.Format("({0},{1})", x, y);
                }
            }
            catch (Exception)
            {
            }

            double dx, dy, xc, yc, sx, sy;

            // The right button takes precedence over the left; a pan happens on every move while
            // it is held.
            if (e.RightButton == MouseButtonState.Pressed) // Pan around
            {
                dx = e.GetPosition(image).X - lastMousePosition.X;  // Change in mouse position
                dy = e.GetPosition(image).Y - lastMousePosition.Y;
                // The pixel step is passed as a fraction of the image size, e.g. 60 pixels on a
                // 600-pixel image is 0.1.
                mandelbrot.Translate(dx / image.Width, dy / image.Height);
                // Moving the anchor makes the next move pan only by its own step rather than the
                // total drag.
                lastMousePosition = e.GetPosition(image);

                Render();
            }
            else if (e.LeftButton == MouseButtonState.Pressed) // zoom selection
            {
                xc = e.GetPosition(canvas).X;
                yc = e.GetPosition(canvas).Y;
                sx = selectStart.X;
                sy = selectStart.Y;
                // Using the smaller corner and the absolute size lets the drag run in any
                // direction from the start point.
                Canvas.SetLeft(selectRectangle, Math.Min(xc, sx));
                Canvas.SetTop(selectRectangle, Math.Min(yc, sy));
                selectRectangle.Width = Math.Abs(xc - sx);
                selectRectangle.Height = Math.Abs(yc - sy);
            }
            else if (drawJulia)
            {
                try
                {
                    x = e.GetPosition(image).X;
                    y = e.GetPosition(image).Y;
                    x = x * (mandelbrot.Right - mandelbrot.Left) / bitmap.Width + mandelbrot.Left;
                    y = y * (mandelbrot.Top - mandelbrot.Bottom) / bitmap.Height + mandelbrot.Bottom;
                    coordLabel.Content = string.Format("({0},{1})", x, y);
                    // The point under the cursor becomes the Julia constant, so the Julia image
                    // follows the mouse across the Mandelbrot set.
                    RenderJulia(x, y);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exception: " + ex.ToString());
                }
            }
        }

        private void image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed)
            {
                // Sets the pan anchor so the first right-drag move pans by its distance from this
                // press.
                lastMousePosition = e.GetPosition(image);
            }
            else if (e.LeftButton == MouseButtonState.Pressed) // Start zoom selection
            {
                double x, y;
                selectStart.X = x = e.GetPosition(canvas).X;
                selectStart.Y = y = e.GetPosition(canvas).Y;
                Canvas.SetLeft(selectRectangle, x);
                Canvas.SetTop(selectRectangle, y);
                selectRectangle.Width = selectRectangle.Height = 0;
                // Nonzero opacity both shows the rectangle and marks the selection as active for
                // Return and rectangle clicks.
                selectRectangle.Opacity = 0.4;
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only the bitmap is replaced here, at the image's laid-out size, and nothing is
            // rendered; a zero width or height skips it.
            int w = (int)image.ActualWidth;
            int h = (int)image.ActualHeight;

            // (Re)create bitmap whenever Window size changes
            if (w*h>0) bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
        }

        private void iterSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // The label shows the slider value truncated to an int; Iterations reads the same
                // value for the render.
                iterText.Content = string.Format("Iterations: {0}", (int)iterSlider.Value);
                // Exceptions escaping the label update or the render are discarded here.
                Render();
            }
            catch (Exception)
            {
            }
        }


        private void backPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Every panel size change resizes the image and re-renders at once.
            Resize();
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.R)
            {
                Render();
            }
            else if (e.Key == Key.J)
            {
                // Turning Julia mode off redraws the Mandelbrot image; turning it on waits for the
                // next mouse move.
                drawJulia = !drawJulia;
                if (!drawJulia) Render();
            }
            else if (e.Key == Key.M)
            {
                // Reset restores Mandelbrot's default bounds before redrawing.
                mandelbrot.Reset();
                Render();
            }
            else if (e.Key == Key.Return && selectRectangle.Opacity != 0)
            {
                // Return acts only while a selection is visible, that is while its opacity is
                // nonzero.
                ZoomToSelection();
            }
        }

        private void ZoomToSelection()
        {
            double left = Canvas.GetLeft(selectRectangle);
            double top = Canvas.GetTop(selectRectangle);
            // Converts the rectangle to fractions of the image: left 150, top 60 and a 300x300
            // rectangle on a 600x600 image pass (0.25, 0.1, 0.75, 0.6); canvas positions are
            // treated as image pixels.
            mandelbrot.ZoomToBox(left / image.Width, top / image.Height, (left + selectRectangle.Width) / image.Width, (top + selectRectangle.Height) / image.Height);
            // Hiding clears the active selection, so a second Return does not zoom again.
            HideSelector();
            Render();
        }

        private void HideSelector()
        {
            // Opacity 0 is the flag meaning no selection; the rectangle is also shrunk to nothing
            // and parked just off the top-left corner.
            selectRectangle.Opacity = 0;
            selectRectangle.Width = selectRectangle.Height = 0;
            Canvas.SetLeft(selectRectangle, -1);
            Canvas.SetTop(selectRectangle, -1);
        }

        private void selectRectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left click on a visible selection zooms into it, the same as Return.
            if (selectRectangle.Opacity != 0 && e.LeftButton == MouseButtonState.Pressed) ZoomToSelection();
        }


        #region Event handlers
        private void GetRenderType()
        {
            // Items were filled from Enum.GetNames, so the selected text parses back to the
            // matching enum member.
            renderType = (Mandelbrot.RenderType)Enum.Parse(typeof(Mandelbrot.RenderType), renderTypeBox.SelectedItem.ToString());
        }
        private void renderTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GetRenderType();
            // Redraws with the new renderer; while disableRender is set this returns at once.
            Render();
        }


        private ulong Iterations()
        {
            ulong iter;
            try
            {
                // Converts the slider value through its string form and truncates toward zero,
                // e.g. 250.7 becomes 250.
                iter = (ulong)double.Parse(iterSlider.Value.ToString());
            }
            catch (Exception)
            {
                // Falls back to a single iteration if the value cannot be parsed.
                iter = 1;
            }
            return iter;
        }
        #endregion

        /// <summary>
        /// Records the current bounds, zoom, size, iteration count and a copy of the bitmap as a
        /// new snapshot; a null bitmap throws and is reported.
        /// </summary>
        private void snapButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                #region render mandelbrot to create thumbnail
                int w = 80;
                RenderTargetBitmap rtbmp = new RenderTargetBitmap(w, w, 96*w/bitmap.Width, 96*w/bitmap.Height, PixelFormats.Default);
                rtbmp.Render(image);
                #endregion
                // Preview holds a clone, so later renders into bitmap leave this copy as it is.
                snapshots.Add(new Snapshot()
                {
                    Bottom = mandelbrot.Bottom,
                    Height = bitmap.Height,
                    Iters = Iterations(),
                    Left = mandelbrot.Left,
                    Preview = bitmap.Clone(),
                    Right = mandelbrot.Right,
                    Top = mandelbrot.Top,
                    Width = bitmap.Width,
                    Zoom = mandelbrot.Zoom,
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Restoring a snapshot sets bounds and zoom only; the render uses the slider's current
        /// iteration count, not the stored Iters.
        /// </summary>
        private void snapView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int selected = snapView.SelectedIndex;
            // The range check skips the -1 index reported when nothing is selected.
            if (selected >= 0 && snapshots.Count > selected)
            {
                Snapshot snapshot = snapshots[selected];

                mandelbrot.Left = snapshot.Left;
                mandelbrot.Right = snapshot.Right;
                mandelbrot.Top = snapshot.Top;
                mandelbrot.Bottom = snapshot.Bottom;
                mandelbrot.Zoom = snapshot.Zoom;

                Render();
            }
        }

        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            if (bitmap != null)
            {
                WF.SaveFileDialog dlg = new WF.SaveFileDialog();
                dlg.Filter = "PNG files *.png|*.png";
                dlg.FilterIndex = 0;
                if (dlg.ShowDialog() == WF.DialogResult.OK)
                {
                    if (bitmap != null)
                    {
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        // The bitmap is encoded as one PNG frame at its current pixel size.
                        encoder.Frames.Add(BitmapFrame.Create(bitmap));
                        // FileMode.Create overwrites an existing file of the same name.
                        using (FileStream fs = File.Open(dlg.FileName, FileMode.Create))
                        {
                            encoder.Save(fs);
                        }
                        MessageBox.Show("File " + dlg.FileName + " saved");
                    }
                    else MessageBox.Show("Error: null bitmap TODO - fix");
                }
            }
        }

        private void deleteSnapshot_Click(object sender, RoutedEventArgs e)
        {
            int selected = snapView.SelectedIndex;
            if (selected >= 0 && snapshots.Count > selected)
            {
                // Removing from the observable collection updates the list view.
                snapshots.RemoveAt(selected);
            }
        }

        private void infoBox_Checked(object sender, RoutedEventArgs e)
        {
            // Shows the panel bound to the Mandelbrot bounds.
            mandelInfo.Visibility = Visibility.Visible;
        }

        private void infoBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Hidden keeps the panel's layout space, unlike Collapsed.
            mandelInfo.Visibility = Visibility.Hidden;
        }
    } // class MainWindow
} // namespace MandelBrowser
