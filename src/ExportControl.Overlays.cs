/*
 * Draws detection overlays on a video frame and drives the external encoder process used for
 * export. DrawResults is the central redraw. In track mode it draws a tracked path and an
 * interpolated circle or box for the current frame. In region mode it passes the frame through the
 * analyzer's BuildMask with the blur settings and draws the user's polygon regions. The region
 * handlers change the analyzer's regions or the highlighted polygon, then call DrawResults again
 * on a clone of currentFrame. RunAnalysis probes the input, builds command arguments and starts
 * the encoder, handing an optional second argument set to the process callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using VideoOS.Platform.Client;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace App.Detection
{
	public partial class ExportControl : ViewItemWpfUserControl
	{
		/// <summary>
		/// Redraws overlays for frameIndex on the given frame. When the frame's clone is not empty,
		/// the frame is disposed here and a new clone becomes currentFrame, so callers that still
		/// need their Mat must pass a clone. Any exception is shown in a message box rather than
		/// rethrown.
		/// </summary>
		private void DrawResults(Mat frame, int frameIndex)
		{
			try
			{
				// display is the working image that ends up in FrameImage or ThumbnailImage. It,
				// or the masked image that replaces it in region mode, is disposed at the end of
				// the non-empty path.
				Mat display = frame.Clone();
				if (display.Empty())
				{
					// An empty frame only sets IsMuted. Nothing is drawn and currentFrame is left
					// unchanged.
					this.IsMuted = true;
				}
				else
				{
					// A copy is kept so that region edits can call DrawResults again on the same
					// frame without re-reading the video. The copy it replaces and the frame passed
					// in, which may be that copy, are released.
					Mat replaced = this.currentFrame;
					this.currentFrame = frame.Clone();
					replaced?.Dispose();
					frame.Dispose();
					double actualWidth = this.all.OverlayCanvas.ActualWidth;
					double actualHeight = this.all.OverlayCanvas.ActualHeight;
					// Overlay coordinates are treated as a 320 by 240 space and scaled to the
					// canvas. A 640 by 480 canvas gives scaleX = scaleY = 2, so a point at (100,
					// 50) lands at (200, 100).
					double scaleX = actualWidth / 320.0;
					double scaleY = actualHeight / 240.0;
					// Track mode redraws the path on OverlayCanvas and the frame on FrameImage,
					// while region mode uses ThumbnailCanvas and ThumbnailImage. Any other mode
					// only updates currentFrame and IsFullScreen.
					if (this.currentMode == Helpers.Endpoints.TrackMode)
					{
						this.all.OverlayCanvas.Children.Clear();
						this.all.StartMarkerCanvas.Children.Clear();
						SortedDictionary<int, RedactionEntry> track = new SortedDictionary<int, RedactionEntry>();
						bool fromSegments = false;
						// Segments, when any exist, take priority over the analyzer's track for
						// the selected id, and they are drawn for any frameIndex.
						if (this.detectionState.Segments.Count > 0)
						{
							track = this.detectionState.Segments;
							fromSegments = true;
						}
						else
						{
							track = this.analyzer.GetTrack(this.detectionState.GetSelectedTrackId());
						}
						if (track.Count > 0)
						{
							// Without segments, nothing is drawn outside the track's span. The +1
							// keeps the last key's shape on screen for one frame past it. At that
							// frame keyIndex is the last index, so no interpolation happens.
							if ((frameIndex >= track.First().Key && frameIndex <= track.Last().Key + 1) || fromSegments)
							{
								bool found = false;
								int keyIndex = -1;
								// The sorted dictionary is copied to a list so keys can be reached
								// by position. The list is in ascending frame order, which the
								// search for the current key relies on.
								List<KeyValuePair<int, RedactionEntry>> keys = new List<KeyValuePair<int, RedactionEntry>>(track);
								int lastIndex = keys.Count - 1;
								// Head tracking draws circles from GetCircle. Otherwise boxes from
								// GetRect are drawn, with the same key search and interpolation.
								if (this.detectionState.HeadTrackOnButton.IsChecked.GetValueOrDefault())
								{
									// Draws the whole path as lines between consecutive keys. It
									// also finds the last key whose frame is not after frameIndex.
									for (int i = 0; i <= lastIndex; i++)
									{
										RedactionEntry entry = keys[i].Value;
										double centerX = scaleX * entry.GetCircle().Center.X;
										double centerY = scaleY * entry.GetCircle().Center.Y;
										if (i > 0)
										{
											CircleShape previous = keys[i - 1].Value.GetCircle();
											Line line = new Line
											{
												X1 = centerX,
												Y1 = centerY,
												X2 = scaleX * previous.Center.X,
												Y2 = scaleY * previous.Center.Y,
												StrokeThickness = 2.0,
												Stroke = this.accentBrush
											};
											this.all.OverlayCanvas.Children.Add(line);
										}
										if (frameIndex >= keys[i].Key)
										{
											keyIndex = i;
											found = true;
										}
									}
									KeyValuePair<int, RedactionEntry> key = default(KeyValuePair<int, RedactionEntry>);
									// When frameIndex is before every key, the last key is used.
									// Whenever found is true keyIndex is set too, so the final
									// else branch is never reached.
									if (!found)
									{
										key = keys[lastIndex];
										found = true;
									}
									else if (keyIndex > -1)
									{
										key = keys[keyIndex];
										found = true;
									}
									else
									{
										found = false;
									}
									if (found)
									{
										CircleShape circle = key.Value.GetCircle();
										double x = circle.Center.X;
										double y = circle.Center.Y;
										Point center = key.Value.GetCircle().Center;
										double diameter = key.Value.GetCircle().Diameter;
										// Interpolates between key and the next key when one
										// exists. For example, take a key at frame 10 with centre
										// (100, 50) and diameter 20, a next key at frame 20 with
										// centre (200, 150) and diameter 40, and frameIndex 15.
										// Then elapsed is 5, span is 10, x = 150, slope = 1, y = 1
										// * (150 - 200) + 150 = 100, and diameter = 30.
										if (keys.Count - 1 > keyIndex)
										{
											KeyValuePair<int, RedactionEntry> nextKey = keys[keyIndex + 1];
											circle = nextKey.Value.GetCircle();
											double slope;
											if (circle.Center.X - center.X != 0.0)
											{
												slope = (circle.Center.Y - center.Y) / (circle.Center.X - center.X);
											}
											else
											{
												slope = 0.0;
											}
											int elapsed = frameIndex - key.Key;
											int span = nextKey.Key - key.Key;
											x = center.X * (1.0 - (double)elapsed / span) + circle.Center.X * ((double)elapsed / span);
											// Y is taken from the line through both key centres at
											// the interpolated X. When both X values are equal, Y
											// is interpolated on its own with the same fraction.
											y = slope * (x - circle.Center.X);
											y += circle.Center.Y;
											if (circle.Center.X - center.X == 0.0)
												y = center.Y * (1.0 - (double)elapsed / span) + circle.Center.Y * ((double)elapsed / span);
											diameter = diameter * (1.0 - (double)elapsed / span) + circle.Diameter * ((double)elapsed / span);
										}
										Ellipse ellipse = new Ellipse
										{
											Width = scaleX * diameter,
											Height = scaleX * diameter,
											Fill = this.fillBrush,
											Stroke = this.accentBrush,
											StrokeThickness = 2.5
										};
										this.all.OverlayCanvas.Children.Add(ellipse);
										// The interpolated centre is scaled to canvas units, then
										// the ellipse is offset by half its size so it is centred
										// on that point.
										double canvasX = scaleX * x;
										double canvasY = scaleY * y;
										ellipse.SetValue(Canvas.LeftProperty, canvasX - ellipse.Width / 2.0);
										// The top offset uses the width, which equals the height
										// here because both come from scaleX * diameter.
										ellipse.SetValue(Canvas.TopProperty, canvasY - ellipse.Width / 2.0);
									}
								}
								else
								{
									for (int i = 0; i <= lastIndex; i++)
									{
										RedactionEntry entry = keys[i].Value;
										// The path joins box centres, while the moving box is
										// interpolated by its top-left corner.
										double centerX = scaleX * (entry.GetRect().X + entry.GetRect().Width / 2.0);
										double centerY = scaleY * (entry.GetRect().Y + entry.GetRect().Height / 2.0);
										if (i > 0)
										{
											Rect previous = keys[i - 1].Value.GetRect();
											double previousX = scaleX * (previous.X + previous.Width / 2.0);
											double previousY = scaleY * (previous.Y + previous.Height / 2.0);
											Line line = new Line
											{
												X1 = centerX,
												Y1 = centerY,
												X2 = previousX,
												Y2 = previousY,
												StrokeThickness = 2.0,
												Stroke = this.accentBrush
											};
											this.all.OverlayCanvas.Children.Add(line);
										}
										if (frameIndex >= keys[i].Key)
										{
											keyIndex = i;
											found = true;
										}
									}
									KeyValuePair<int, RedactionEntry> key = default(KeyValuePair<int, RedactionEntry>);
									if (!found)
									{
										key = keys[lastIndex];
										found = true;
									}
									else if (keyIndex > -1)
									{
										key = keys[keyIndex];
										found = true;
									}
									else
									{
										found = false;
									}
									if (found)
									{
										Rect rect = key.Value.GetRect();
										// For example, take a key at frame 0 with rect (10, 20,
										// 40, 60), a next key at frame 4 with rect (30, 40, 60,
										// 80), and frameIndex 1, giving a fraction of 0.25. Then X
										// = 15, slope = 1, Y = (int)(1 * (15 - 30) + 40) = 25,
										// width = 45 and height = 65.
										if (keys.Count - 1 > keyIndex)
										{
											KeyValuePair<int, RedactionEntry> nextKey = keys[keyIndex + 1];
											Rect next = nextKey.Value.GetRect();
											double slope;
											if (next.X - rect.X != 0.0)
											{
												slope = (next.Y - rect.Y) / (next.X - rect.X);
											}
											else
											{
												slope = 0.0;
											}
											int elapsed = frameIndex - key.Key;
											int span = nextKey.Key - key.Key;
											// Each interpolated value is truncated to whole
											// pixels. Y below uses the already interpolated X on
											// the line between the two boxes' corners, or the same
											// fraction when both corners share X.
											rect.X = (int)(rect.X * (1.0 - (double)elapsed / span) + next.X * ((double)elapsed / span));
											rect.Y = (int)(slope * (rect.X - next.X) + next.Y);
											// The equal-X test and the fallback Y read the key's
											// rectangle again because rect.X has already been
											// replaced by the interpolated value.
											if (next.X - key.Value.GetRect().X == 0.0)
												rect.Y = (int)(key.Value.GetRect().Y * (1.0 - (double)elapsed / span) + next.Y * ((double)elapsed / span));
											double width = (int)(rect.Width * (1.0 - (double)elapsed / span) + next.Width * ((double)elapsed / span));
											double height = (int)(rect.Height * (1.0 - (double)elapsed / span) + next.Height * ((double)elapsed / span));
											if (rect.Width < 0.0)
											{
												width = 0.0;
											}
											if (rect.Height < 0.0)
											{
												height = 0.0;
											}
											rect.Width = width;
											rect.Height = height;
										}
										// Each axis is scaled by its own factor, so the box
										// stretches with the canvas in the same way as the path
										// lines.
										Rectangle rectangle = new Rectangle
										{
											Width = scaleX * rect.Width,
											Height = scaleY * rect.Height,
											Stroke = this.accentBrush,
											Fill = this.fillBrush,
											StrokeThickness = 2.5
										};
										this.all.OverlayCanvas.Children.Add(rectangle);
										double left = scaleX * rect.X;
										double top = scaleY * rect.Y;
										rectangle.SetValue(Canvas.LeftProperty, left);
										rectangle.SetValue(Canvas.TopProperty, top);
									}
								}
							}
						}
						// With a custom shape, RedrawDetections runs after the track overlay is
						// drawn. This happens even when the track is empty or out of range.
						if (this.exportController.UseCustomShape)
						{
							this.RedrawDetections();
						}
						// The bitmap is only needed for the conversion and is disposed right away.
						// The overlays are separate canvas elements, so display itself carries no
						// drawings in track mode.
						using (System.Drawing.Bitmap bitmap = BitmapConverter.ToBitmap(display))
							this.all.FrameImage.Source = Helpers.ToBitmapSource(bitmap);
					}
					else if (this.currentMode == Helpers.Endpoints.RegionMode)
					{
						// With no analyzer, the frame is shown unmasked and no regions are drawn.
						if (this.analyzer != null)
						{
							bool? blurBackground = this.blurSettingsPage.QuarterToggle.IsChecked;
							// The slider value is truncated, and the mask is only built when the
							// result is above 5. A value of 5.99 therefore shows the plain frame.
							int kernelSize = (int)this.blurSettingsPage.XSlider.Value;
							if (kernelSize > 5)
							{
								int headClass = -1;
								int bodyClass = -1;
								int plateClass = -1;
								// Exactly one of headClass and bodyClass is set, depending on head
								// tracking. Unused values stay at -1.
								if (this.detectionState.HeadTrackOnButton.IsChecked.GetValueOrDefault())
								{
									headClass = 1;
								}
								else
								{
									bodyClass = 0;
								}
								// Class 2 is passed only when FullToggle is checked. Otherwise -1
								// is passed in its place.
								if (this.blurSettingsPage.FullToggle.IsChecked.GetValueOrDefault())
								{
									plateClass = 2;
								}
								// The analyzer receives the frame index along with the class
								// numbers, the toggles and both slider values, and its result
								// replaces display.
								display = this.analyzer.BuildMask(display, bodyClass, headClass, plateClass, frameIndex, this.blurSettingsPage.HalfToggle.IsChecked.Value, blurBackground, kernelSize, this.blurSettingsPage.YSlider.Value, this.exportController.UseFullScreen);
							}
							// Region polygons are recreated on every redraw, so the earlier
							// polygons and the menus attached to them are dropped here.
							this.all.ThumbnailCanvas.Children.Clear();
							this.DrawRegions(scaleX, scaleY);
						}
						using (System.Drawing.Bitmap bitmap = BitmapConverter.ToBitmap(display))
							this.all.ThumbnailImage.Source = Helpers.ToBitmapSource(bitmap);
					}
					// IsFullScreen is set after every non-empty frame, whatever the mode.
					this.IsFullScreen = true;
					display.Dispose();
				}
			}
			catch (Exception ex)
			{
				global::System.Windows.Forms.MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Highlights the clicked polygon and attaches a new three-item context menu to it: active,
		/// inactive and remove. The second ';'-separated field of the tag is read as the active
		/// flag, and a tag without that field counts as active. Exceptions are swallowed.
		/// </summary>
		private void ShowRegionMenu(object sender, MouseButtonEventArgs e)
		{
			try
			{
				FrameworkElement frameworkElement = e.Source as FrameworkElement;
				if (frameworkElement != null && frameworkElement is Polygon)
				{
					Polygon polygon = frameworkElement as Polygon;
					bool isActive = true;
					bool isInactive = false;
					string[] fields = polygon.Tag.ToString().Split(new char[]
					{
						';'
					});
					if (fields.Length > 1 && !Convert.ToBoolean(fields[1], CultureInfo.InvariantCulture))
					{
						isActive = false;
						isInactive = true;
					}
					// The previous highlight loses its fill. Its stroke is set to highlightBrush
					// again only if its tag marks it inactive.
					if (this.highlightPolygon != null && polygon != this.highlightPolygon)
					{
						string[] highlightFields = this.highlightPolygon.Tag.ToString().Split(new char[]
						{
							';'
						});
						if (highlightFields.Length > 1 && !Convert.ToBoolean(highlightFields[1], CultureInfo.InvariantCulture))
						{
							this.highlightPolygon.Stroke = this.highlightBrush;
						}
						this.highlightPolygon.Fill = this.clearBrush;
					}
					if (isInactive)
					{
						polygon.Stroke = this.highlightBrush;
					}
					// The clicked polygon is filled with highlightBrush and stored as
					// highlightPolygon, which the menu handlers act on.
					polygon.Fill = this.highlightBrush;
					ContextMenu contextMenu = new ContextMenu();
					// The two checkable items start checked to match the region's current flag.
					// Both share OnRegionOptionChecked, which tells them apart by header text.
					MenuItem menuItem = new MenuItem
					{
						Header = StringTable.GetString338(),
						IsCheckable = true,
						IsChecked = isActive,
						Foreground = new SolidColorBrush(Colors.Black)
					};
					menuItem.Checked += this.OnRegionOptionChecked;
					menuItem.MouseEnter += this.MenuItemMouseEnter;
					menuItem.MouseLeave += this.MenuItemMouseLeave;
					contextMenu.Items.Add(menuItem);
					MenuItem menuItem2 = new MenuItem
					{
						Header = StringTable.GetString339(),
						IsCheckable = true,
						IsChecked = isInactive,
						Foreground = new SolidColorBrush(Colors.Black)
					};
					menuItem2.Checked += this.OnRegionOptionChecked;
					menuItem2.MouseEnter += this.MenuItemMouseEnter;
					menuItem2.MouseLeave += this.MenuItemMouseLeave;
					contextMenu.Items.Add(menuItem2);
					MenuItem menuItem3 = new MenuItem
					{
						Header = StringTable.GetString340(),
						IsCheckable = false,
						Foreground = new SolidColorBrush(Colors.Black)
					};
					menuItem3.Click += this.RemoveSelectedRegion;
					menuItem3.MouseEnter += this.MenuItemMouseEnter;
					menuItem3.MouseLeave += this.MenuItemMouseLeave;
					contextMenu.Items.Add(menuItem3);
					contextMenu.HorizontalAlignment = HorizontalAlignment.Right;
					contextMenu.Width = 100.0;
					contextMenu.HasDropShadow = false;
					contextMenu.BorderThickness = new Thickness(0.0);
					polygon.ContextMenu = contextMenu;
					this.highlightPolygon = polygon;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Hover feedback: text turns back to black when the pointer leaves an item. A new brush is
		/// created on each event.
		/// </summary>
		private void MenuItemMouseLeave(object sender, MouseEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			if (menuItem != null)
			{
				menuItem.Foreground = new SolidColorBrush(Colors.Black);
			}
		}

		/// <summary>
		/// Text turns white while the pointer is over an item.
		/// </summary>
		private void MenuItemMouseEnter(object sender, MouseEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			if (menuItem != null)
			{
				menuItem.Foreground = new SolidColorBrush(Colors.White);
			}
		}

		/// <summary>
		/// Removes the highlighted region by its full tag, which includes the flag field, then
		/// redraws. A clone of currentFrame is passed because DrawResults disposes the frame it
		/// receives as well as the old currentFrame.
		/// </summary>
		private void RemoveSelectedRegion(object sender, RoutedEventArgs e)
		{
			if (this.highlightPolygon != null)
			{
				this.analyzer.RemoveRegion(this.highlightPolygon.Tag.ToString());
				// The slider value is truncated to give the frame index to redraw.
				int frameIndex = (int)this.all.PositionSlider.Value;
				this.DrawResults(this.currentFrame.Clone(), frameIndex);
			}
		}

		/// <summary>
		/// Sets the highlighted region's active flag from the checked item and redraws.
		/// highlightPolygon is cleared afterwards, even if an exception was swallowed.
		/// </summary>
		private void OnRegionOptionChecked(object sender, EventArgs e)
		{
			try
			{
				MenuItem menuItem = (MenuItem)sender;
				if (menuItem != null && this.highlightPolygon != null)
				{
					// A header containing GetString341 marks the region inactive, and any other
					// header marks it active.
					if (menuItem.Header.ToString().Contains(StringTable.GetString341()))
					{
						this.analyzer.SetRegionActive(this.highlightPolygon.Tag.ToString(), false);
					}
					else
					{
						this.analyzer.SetRegionActive(this.highlightPolygon.Tag.ToString(), true);
					}
					int frameIndex = (int)this.all.PositionSlider.Value;
					this.DrawResults(this.currentFrame.Clone(), frameIndex);
				}
			}
			catch
			{
			}
			this.highlightPolygon = null;
		}

		/// <summary>
		/// Applies the same highlighting as ShowRegionMenu without building a menu. Clicking the
		/// polygon that is already highlighted changes nothing.
		/// </summary>
		private void SelectPolygon(object sender, MouseButtonEventArgs e)
		{
			try
			{
				FrameworkElement frameworkElement = e.Source as FrameworkElement;
				if (frameworkElement != null && frameworkElement is Polygon)
				{
					Polygon polygon = frameworkElement as Polygon;
					if (polygon == this.highlightPolygon)
					{
						return;
					}
					polygon.Fill = this.highlightBrush;
					if (this.highlightPolygon != null)
					{
						string[] highlightFields = this.highlightPolygon.Tag.ToString().Split(new char[]
						{
							';'
						});
						if (highlightFields.Length > 1 && !Convert.ToBoolean(highlightFields[1], CultureInfo.InvariantCulture))
						{
							this.highlightPolygon.Stroke = this.highlightBrush;
						}
						this.highlightPolygon.Fill = this.clearBrush;
					}
					this.highlightPolygon = polygon;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Rebuilds every stored region as a polygon on ThumbnailCanvas, then draws the region
		/// still being drawn as dots joined by lines. highlightPolygon is reset because the old
		/// polygon objects are no longer shown.
		/// </summary>
		private void DrawRegions(double scaleX, double scaleY)
		{
			this.highlightPolygon = null;
			foreach (KeyValuePair<string, ObjectTracker> keyValuePair in this.analyzer.GetRegions())
			{
				// Active regions get an outline in clearBrush and inactive ones in highlightBrush.
				// All start with a clear fill.
				SolidColorBrush solidColorBrush = this.clearBrush;
				bool isActive = keyValuePair.Value.IsActive;
				if (!isActive)
				{
					solidColorBrush = this.highlightBrush;
				}
				// The tag joins the region key and its active flag. The menu handlers split it on
				// ';' to read the flag back, and removal passes the whole tag to the analyzer.
				Polygon polygon = new Polygon
				{
					StrokeThickness = 3.0,
					Stroke = solidColorBrush,
					Fill = this.clearBrush,
					Tag = keyValuePair.Key + StringTable.GetString278() + isActive.ToString()
				};
				PointCollection pointCollection = new PointCollection();
				foreach (global::OpenCvSharp.Point point in keyValuePair.Value.GetPoints())
				{
					pointCollection.Add(new Point(scaleX * point.X, scaleY * point.Y));
				}
				polygon.Points = pointCollection;
				this.all.ThumbnailCanvas.Children.Add(polygon);
			}
			// This part runs only while a region is in progress. The first point's dot is the one
			// whose click calls FinishRegion.
			if (this.currentRegion.GetPoints().Count > 0)
			{
				int dotSize = 15;
				Ellipse ellipse = new Ellipse
				{
					Width = dotSize,
					Height = dotSize,
					Fill = this.accentBrush,
					Stroke = this.accentBrush,
					StrokeThickness = 2.0
				};
				// dotSize / 2 is integer division, so the 15-pixel dot is offset by 7 pixels, not
				// 7.5.
				double firstLeft = scaleX * this.currentRegion.GetPoints()[0].X - dotSize / 2;
				double firstTop = scaleY * this.currentRegion.GetPoints()[0].Y - dotSize / 2;
				ellipse.SetValue(Canvas.LeftProperty, firstLeft);
				ellipse.SetValue(Canvas.TopProperty, firstTop);
				ellipse.MouseLeftButtonDown += this.FinishRegion;
				if (this.currentRegion.GetPoints().Count > 1)
				{
					for (int i = 1; i < this.currentRegion.GetPoints().Count; i++)
					{
						Ellipse ellipse2 = new Ellipse
						{
							Width = dotSize,
							Height = dotSize,
							Fill = this.accentBrush,
							Stroke = this.accentBrush,
							StrokeThickness = 2.0
						};
						double left = scaleX * this.currentRegion.GetPoints()[i].X - dotSize / 2;
						double top = scaleY * this.currentRegion.GetPoints()[i].Y - dotSize / 2;
						ellipse2.SetValue(Canvas.LeftProperty, left);
						ellipse2.SetValue(Canvas.TopProperty, top);
						this.all.ThumbnailCanvas.Children.Add(ellipse2);
						Line element = new Line
						{
							StrokeThickness = 3.0,
							Stroke = this.accentBrush,
							X1 = scaleX * this.currentRegion.GetPoints()[i - 1].X,
							Y1 = scaleY * this.currentRegion.GetPoints()[i - 1].Y,
							X2 = scaleX * this.currentRegion.GetPoints()[i].X,
							Y2 = scaleY * this.currentRegion.GetPoints()[i].Y
						};
						this.all.ThumbnailCanvas.Children.Add(element);
					}
				}
				// The first dot is added after the lines and the other dots, so it is drawn on top
				// and stays clickable.
				this.all.ThumbnailCanvas.Children.Add(ellipse);
			}
		}

		/// <summary>
		/// Closes the region in progress. With more than two points, it is stored in the analyzer's
		/// regions under the current Unix time in seconds as its key. With fewer points, they are
		/// discarded. In both cases the in-progress points are cleared, IsActive is reset and the
		/// view is redrawn.
		/// </summary>
		private void FinishRegion(object sender, EventArgs e)
		{
			if (this.currentRegion.GetPoints().Count > 2)
			{
				// The polygon is closed by repeating the first point when the last differs: points
				// A, B, C become A, B, C, A.
				if (this.currentRegion.GetPoints()[this.currentRegion.GetPoints().Count - 1] != this.currentRegion.GetPoints()[0])
				{
					this.currentRegion.GetPoints().Add(this.currentRegion.GetPoints()[0]);
				}
				this.analyzer.GetRegions().Add(DateTimeOffset.Now.ToUnixTimeSeconds().ToString(), new ObjectTracker(this.currentRegion));
			}
			this.currentRegion.GetPoints().Clear();
			this.currentRegion.IsActive = true;
			int frameIndex = (int)this.all.PositionSlider.Value;
			this.DrawResults(this.currentFrame.Clone(), frameIndex);
		}

		/// <summary>
		/// Records the import mode and chosen path and shows the path as status text. Only the file
		/// name part is written to the log.
		/// </summary>
		private void BeginAnalysis(string path, int importMode)
		{
			this.importMode = importMode;
			this.ExportFileName = path;
			this.ExportStatusText = path;
			this.PublishStateMessage(false);
			this.exportPanel.AppendLog(System.IO.Path.GetFileName(this.ExportFileName), false);
		}

		/// <summary>
		/// Wraps the path and mode in an ExportWorker and runs its ExecuteExport on the UI thread.
		/// Dispatcher.Invoke is synchronous, so the caller waits until it returns.
		/// </summary>
		private void DispatchToUi(string path, int importMode)
		{
			ExportControl.ExportWorker worker = new ExportControl.ExportWorker();
			worker.owner = this;
			worker.path = path;
			worker.state = importMode;
			base.Dispatcher.Invoke(new Action(worker.ExecuteExport));
		}

		/// <summary>
		/// Opens ExportFileName with fileChecker. On success it shows the range slider page and
		/// refreshes the preview. On failure it logs, returns to the home page, clears
		/// isExportActive and shows a message.
		/// </summary>
		private void ShowResultPage()
		{
			if (this.fileChecker.TryOpen(this.ExportFileName))
			{
				this.BackButton.Visibility = Visibility.Visible;
				this.ReturnPanel.Visibility = Visibility.Collapsed;
				this.MainFrame.Navigate(this.rangeSlider);
				this.RefreshPreview();
				this.ReportFeatureSelection();
				this.StartButton.Visibility = Visibility.Visible;
				// A first frame is drawn only with the audio option checked and in modes other
				// than batch and manual. RaiseLoaded is queued at Background priority, so it runs
				// after dispatcher work already queued at higher priorities.
				if (this.AudioImportCheckBox.IsChecked.GetValueOrDefault() && this.importMode != Helpers.Endpoints.BatchMode && this.importMode != Helpers.Endpoints.ManualMode)
				{
					this.DrawResults(this.fileChecker.ReadFrameAt(this.ComputeFrameOffset(0)), 0);
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(this.RaiseLoaded));
					return;
				}
			}
			else
			{
				this.exportPanel.AppendLog(StringTable.GetString342(), false);
				this.exportPanel.FlushLog();
				this.ResetViewState();
				this.ShowHomePage();
				this.isExportActive = false;
				Helpers.ShowOk(StringTable.GetString23(), StringTable.GetString172(), 0, true);
			}
		}

		/// <summary>
		/// Starts the encoder with tempPath, exportFilePath and sourcePath placed between
		/// string-table argument pieces. exportFilePath is the value set in BuildCommandArguments
		/// when audio import is on. Redirected output requires UseShellExecute to be off. Reading
		/// starts right after Start so the data events fire, and EnableRaisingEvents lets Exited
		/// reach OnMergeEncoderExited.
		/// </summary>
		private void LaunchEncoder(string tempPath, string sourcePath, string workingDirectory)
		{
			string arguments = StringTable.GetString343() + tempPath + StringTable.GetString344() + this.exportFilePath + StringTable.GetString345() + sourcePath + StringTable.GetString346();
			this.encoderProcess = new Process();
			this.encoderProcess.StartInfo.FileName = string.Format(StringTable.GetString347(), new object[0]);
			this.encoderProcess.StartInfo.Arguments = arguments;
			this.encoderProcess.StartInfo.WorkingDirectory = workingDirectory;
			this.encoderProcess.StartInfo.RedirectStandardOutput = true;
			this.encoderProcess.StartInfo.RedirectStandardError = true;
			this.encoderProcess.StartInfo.UseShellExecute = false;
			this.encoderProcess.StartInfo.CreateNoWindow = true;
			this.encoderProcess.EnableRaisingEvents = true;
			this.encoderProcess.Exited += this.OnMergeEncoderExited;
			this.encoderProcess.ErrorDataReceived += this.OnOutputReceived;
			this.encoderProcess.OutputDataReceived += this.OnErrorReceived;
			this.encoderProcess.Start();
			this.encoderProcess.BeginOutputReadLine();
			this.encoderProcess.BeginErrorReadLine();
		}

		/// <summary>
		/// Builds the encoder command line from the probed frame rate and size, the controller's
		/// Strength, Reverse and Enabled settings, and the audio option. isRecording selects the
		/// Reverse variant. RunAnalysis calls this once with true and, under Reverse, again with
		/// false for the fallback.
		/// </summary>
		private string BuildCommandArguments(string inputPath, double fps, int width, int height, bool isRecording)
		{
			string rateOption = StringTable.GetString348();
			// The strength choice depends on the probed frame rate. A value of 1 or less selects
			// the empty option, and the Strength mode can then replace it.
			if (fps <= 1.0)
			{
				rateOption = StringTable.GetString12();
			}
			// Strength 1 switches to GetString349 from 12 fps up, and Strength 2 uses the default
			// from 5 fps up. Below those thresholds the earlier choice stays. Other strengths
			// append the rate in invariant culture when it is strictly between 2 and 50: 25 fps
			// gives the GetString350 piece followed by 25, while 60 fps keeps the earlier choice.
			if (this.exportController.Strength == 1)
			{
				if (fps >= 12.0)
				{
					rateOption = StringTable.GetString349();
				}
			}
			else if (this.exportController.Strength == 2)
			{
				if (fps >= 5.0)
				{
					rateOption = StringTable.GetString348();
				}
			}
			else if (fps > 2.0 && fps < 50.0)
			{
				rateOption = StringTable.GetString350() + fps.ToString(CultureInfo.InvariantCulture);
			}
			string codecOption = StringTable.GetString351();
			string outputOption = StringTable.GetString352();
			string inputOption = StringTable.GetString12();
			string audioOption = StringTable.GetString12();
			// Only the first of the two RunAnalysis calls gets the Reverse options. The input and
			// codec options then depend on whether the analyzer is initialised.
			if (this.exportController.Reverse && isRecording)
			{
				codecOption = StringTable.GetString353();
				outputOption = StringTable.GetString354();
				if (this.analyzer.IsInitialized())
				{
					inputOption = StringTable.GetString355();
					codecOption = StringTable.GetString356();
				}
				else
				{
					inputOption = StringTable.GetString357();
					codecOption = StringTable.GetString358();
				}
			}
			// With audio import checked, this also sets isExportActive and derives exportFilePath
			// from outputFileName, which LaunchEncoder reads later.
			if (this.AudioImportCheckBox.IsChecked.GetValueOrDefault())
			{
				audioOption = StringTable.GetString359() + this.outputFileName + StringTable.GetString360();
				this.isExportActive = true;
				this.exportFilePath = this.outputFileName + StringTable.GetString361();
			}
			string arguments = inputOption + StringTable.GetString343() + inputPath + StringTable.GetString362() + codecOption + StringTable.GetString363() + rateOption + StringTable.GetString307() + outputOption + StringTable.GetString364() + this.outputFileName + StringTable.GetString365() + audioOption + StringTable.GetString366();
			// Downscaling applies only above 1024 wide and 320 high, and only when the controller
			// is not enabled. Otherwise the default arguments stand, or the enabled
			// variant below is used.
			if (width > 1024 && height > 320 && !this.exportController.Enabled)
			{
				// Scales so the width becomes exactly 1024 while keeping the aspect ratio.
				// 1920x1080 gives factor 0.5333, so the output is 1024x576 and aspectRatio = 0.5625.
				double factor = 1024.0 / width;
				int scaledWidth = (int)Math.Round(factor * width);
				int scaledHeight = (int)Math.Round(factor * height);
				if (scaledHeight > 0)
				{
					double aspectRatio = (double)scaledHeight / scaledWidth;
					// The three scaled variants are chosen by comparing codecOption with the
					// strings assigned above. The first two match only when the Reverse branch set
					// that codec.
					if (codecOption == StringTable.GetString356())
					{
						arguments = inputOption + StringTable.GetString343() + inputPath + StringTable.GetString367() + scaledWidth.ToString() + StringTable.GetString79() + scaledHeight.ToString() + StringTable.GetString368() + codecOption + StringTable.GetString363() + outputOption + rateOption + StringTable.GetString364() + this.outputFileName + StringTable.GetString365() + audioOption + StringTable.GetString366();
					}
					else if (codecOption == StringTable.GetString358())
					{
						arguments = inputOption + StringTable.GetString343() + inputPath + StringTable.GetString369() + scaledWidth.ToString() + StringTable.GetString370() + scaledHeight.ToString() + StringTable.GetString368() + codecOption + StringTable.GetString363() + rateOption + StringTable.GetString364() + this.outputFileName + StringTable.GetString365() + audioOption + StringTable.GetString366();
					}
					else
					{
						arguments = inputOption + StringTable.GetString343() + inputPath + StringTable.GetString362() + codecOption + StringTable.GetString363() + rateOption + StringTable.GetString371() + scaledWidth.ToString() + StringTable.GetString372() + scaledHeight.ToString() + StringTable.GetString373() + aspectRatio.ToString() + StringTable.GetString307() + outputOption + StringTable.GetString364() + this.outputFileName + StringTable.GetString365() + audioOption + StringTable.GetString366();
					}
				}
			}
			else if (this.exportController.Enabled)
			{
				// With Enabled on, the size is never reduced, and GetString374 replaces the
				// GetString364 piece before the output name.
				arguments = inputOption + StringTable.GetString343() + inputPath + StringTable.GetString362() + codecOption + StringTable.GetString363() + rateOption + StringTable.GetString307() + outputOption + StringTable.GetString374() + this.outputFileName + StringTable.GetString365() + audioOption + StringTable.GetString366();
			}
			return arguments;
		}

		/// <summary>
		/// Starts an analysis run of the encoder, first killing a previous encoderProcess that is
		/// still running, since the field holds one process at a time. The ProcessCallbacks object
		/// keeps fallbackArguments for its output handlers, and Exited goes to
		/// OnAnalysisProcessExited.
		/// </summary>
		private void StartAnalysisProcess(string arguments, string fallbackArguments)
		{
			ExportControl.ProcessCallbacks callbacks = new ExportControl.ProcessCallbacks();
			callbacks.owner = this;
			callbacks.path = fallbackArguments;
			if (this.encoderProcess != null && !this.encoderProcess.HasExited)
			{
				this.encoderProcess.Kill();
			}
			this.encoderProcess = new Process();
			this.encoderProcess.StartInfo.FileName = string.Format(StringTable.GetString347(), new object[0]);
			this.encoderProcess.StartInfo.Arguments = arguments;
			this.encoderProcess.StartInfo.WorkingDirectory = this.applicationFolder;
			this.encoderProcess.StartInfo.RedirectStandardOutput = true;
			this.encoderProcess.StartInfo.RedirectStandardError = true;
			this.encoderProcess.StartInfo.UseShellExecute = false;
			this.encoderProcess.StartInfo.CreateNoWindow = true;
			this.encoderProcess.EnableRaisingEvents = true;
			this.encoderProcess.Exited += this.OnAnalysisProcessExited;
			this.encoderProcess.ErrorDataReceived += callbacks.OnProcessOutput;
			this.encoderProcess.OutputDataReceived += callbacks.OnErrorOutput;
			this.encoderProcess.Start();
			this.encoderProcess.BeginOutputReadLine();
			this.encoderProcess.BeginErrorReadLine();
		}

		/// <summary>
		/// Export entry point for one input file. It makes a time-based output name, removes
		/// leftovers with that name, probes the input, then builds the arguments and starts the
		/// process.
		/// </summary>
		private void RunAnalysis(string inputPath)
		{
			this.outputFileName = DateTime.Now.ToString(StringTable.GetString375()) + StringTable.GetString376();
			int height = -1;
			int width = -1;
			bool hasAudio = false;
			double fps = -1.0;
			try
			{
				// Any existing file with the output name, or with that name plus the GetString361
				// suffix, is deleted from the application folder first. Delete failures are
				// ignored.
				if (File.Exists(this.applicationFolder + StringTable.GetString331() + this.outputFileName))
				{
					File.Delete(this.applicationFolder + StringTable.GetString331() + this.outputFileName);
				}
				if (File.Exists(this.applicationFolder + StringTable.GetString331() + this.outputFileName + StringTable.GetString361()))
				{
					File.Delete(this.applicationFolder + StringTable.GetString331() + this.outputFileName + StringTable.GetString361());
				}
			}
			catch
			{
			}
			try
			{
				// The probe fills the width, height, audio flag and frame rate passed to
				// BuildCommandArguments. If it throws, they stay at -1 and false, and the export
				// continues with those defaults.
				this.ProbeVideoFile(inputPath, ref width, ref height, ref hasAudio, ref fps);
				// Audio import needs an audio stream. Without one, the user is told, the progress
				// dialog is closed and nothing is started.
				if (this.AudioImportCheckBox.IsChecked.GetValueOrDefault() && !hasAudio)
				{
					Helpers.ShowOk(StringTable.GetString23(), StringTable.GetString169(), 0, true);
					if (this.progressDialog != null)
					{
						this.progressDialog.Close();
						this.progressDialog = null;
					}
					return;
				}
			}
			catch (Exception)
			{
			}
			// A failed probe leaves width at -1, so no downscaling is applied, and leaves fps at
			// -1, which takes the low-rate path.
			string arguments = this.BuildCommandArguments(inputPath, fps, width, height, true);
			string fallbackArguments = StringTable.GetString12();
			// The fallback arguments are passed along and run if the first process prints its marker line.
			if (this.exportController.Reverse)
			{
				fallbackArguments = this.BuildCommandArguments(inputPath, fps, width, height, false);
			}
			this.StartAnalysisProcess(arguments, fallbackArguments);
		}
	}
}
