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
		private void DrawResults(Mat mat, int num)
		{
			try
			{
				Mat mat2 = mat.Clone();
				if (mat2.Empty())
				{
					this.IsMuted = true;
				}
				else
				{
					// A copy is kept so that region edits can call DrawResults again on the same
					// frame without re-reading the video. The copy it replaces and the frame passed
					// in, which may be that copy, are released.
					Mat replaced = this.currentFrame;
					this.currentFrame = mat.Clone();
					replaced?.Dispose();
					mat.Dispose();
					double actualWidth = this.all.OverlayCanvas.ActualWidth;
					double actualHeight = this.all.OverlayCanvas.ActualHeight;
					// Detection and region coordinates are held in a 320x240 frame and scaled to
					// the canvas. On a 640x480 canvas both factors are 2.
					double num2 = (double)(actualWidth / 320.0);
					double num3 = (double)(actualHeight / 240.0);
					// Track mode redraws the overlay from scratch on every frame. Old shapes would
					// otherwise pile up.
					if (this.currentMode == Helpers.Endpoints.TrackMode)
					{
						this.all.OverlayCanvas.Children.Clear();
						this.all.StartMarkerCanvas.Children.Clear();
						SortedDictionary<int, RedactionEntry> sortedDictionary = new SortedDictionary<int, RedactionEntry>();
						bool flag = false;
						if (this.detectionState.Segments.Count > 0)
						{
							sortedDictionary = this.detectionState.Segments;
							flag = true;
						}
						else
						{
							sortedDictionary = this.analyzer.GetTrack(this.detectionState.GetSelectedTrackId());
						}
						if (sortedDictionary.Count > 0)
						{
							// A track is drawn only from its first key to one frame past its last
							// key. Segments from detectionState are always drawn, whatever the
							// frame.
							if ((num >= sortedDictionary.First<KeyValuePair<int, RedactionEntry>>().Key && num <= sortedDictionary.Last<KeyValuePair<int, RedactionEntry>>().Key + 1) || flag)
							{
								bool flag2 = false;
								int num4 = -1;
								int num5 = 0;
								List<KeyValuePair<int, RedactionEntry>> list = new List<KeyValuePair<int, RedactionEntry>>(sortedDictionary);
								int num6 = list.Count - 1;
								if (num5 < 0)
								{
									num5 = 0;
								}
								if (this.detectionState.HeadTrackOnButton.IsChecked.GetValueOrDefault())
								{
									// Draws the whole path as lines between consecutive keys. It
									// also finds the last key whose frame is not after num.
									for (int num7 = num5; num7 <= num6; num7++)
									{
										RedactionEntry value = list.ElementAt<KeyValuePair<int, RedactionEntry>>(num7).Value;
										double num8 = num2 * value.GetCircle().Center.X;
										double num9 = num3 * value.GetCircle().Center.Y;
										if (num7 > num5)
										{
											CircleShape previous = list.ElementAt<KeyValuePair<int, RedactionEntry>>(num7 - 1).Value.GetCircle();
											Line element = new Line
											{
												X1 = num8,
												Y1 = num9,
												X2 = num2 * previous.Center.X,
												Y2 = num3 * previous.Center.Y,
												StrokeThickness = 2.0,
												Stroke = this.accentBrush
											};
											this.all.OverlayCanvas.Children.Add(element);
										}
										if (num >= list.ElementAt<KeyValuePair<int, RedactionEntry>>(num7).Key)
										{
											num4 = num7;
											flag2 = true;
										}
									}
									KeyValuePair<int, RedactionEntry> keyValuePair = default(KeyValuePair<int, RedactionEntry>);
									// When num is before every key, the last key is used. Because
									// flag2 is already true in that case, the final else branch is
									// never reached.
									if (!flag2)
									{
										keyValuePair = list.ElementAt<KeyValuePair<int, RedactionEntry>>(num6);
										flag2 = true;
									}
									else if (num4 > -1)
									{
										keyValuePair = list.ElementAt<KeyValuePair<int, RedactionEntry>>(num4);
										flag2 = true;
									}
									else
									{
										flag2 = false;
									}
									if (flag2)
									{
										CircleShape circle = keyValuePair.Value.GetCircle();
										double x = circle.Center.X;
										circle = keyValuePair.Value.GetCircle();
										double num10 = circle.Center.Y;
										Point jg = keyValuePair.Value.GetCircle().Center;
										double jh = keyValuePair.Value.GetCircle().Diameter;
										// Interpolation happens only when a following key exists.
										// At the last key the shape is drawn at that key's exact
										// position.
										if (list.Count - 1 > num4)
										{
											KeyValuePair<int, RedactionEntry> keyValuePair2 = list.ElementAt<KeyValuePair<int, RedactionEntry>>(num4 + 1);
											circle = keyValuePair2.Value.GetCircle();
											double num11;
											if (circle.Center.X - jg.X != 0.0)
											{
												double num12 = (double)keyValuePair2.Value.GetCircle().Center.Y;
												circle = keyValuePair2.Value.GetCircle();
												double num13 = num12 - jg.Y;
												circle = keyValuePair2.Value.GetCircle();
												num11 = num13 / (circle.Center.X - jg.X);
											}
											else
											{
												num11 = 0.0;
											}
											int num14 = 0;
											int num15 = num - keyValuePair.Key;
											int num16 = keyValuePair2.Key - keyValuePair.Key;
											// Linear interpolation between the key at or before
											// the current frame and the next key. For keys at
											// frames 10 and 20 with X 100 and 140, frame 15 gives
											// t = 5/10 = 0.5 and X = 120.
											x = jg.X * (1.0 - (double)((double)(num15 - num14) / (double)(num16 - num14))) + (double)keyValuePair2.Value.GetCircle().Center.X * ((double)(num15 - num14) / (double)(num16 - num14));
											circle = keyValuePair2.Value.GetCircle();
											// Y is taken from the line through both key centres at
											// the interpolated X. When both X values are equal, Y
											// is interpolated on its own with the same fraction.
											num10 = num11 * (x - (double)circle.Center.X);
											circle = keyValuePair2.Value.GetCircle();
											num10 += (double)circle.Center.Y;
											if (circle.Center.X - jg.X == 0.0)
												num10 = jg.Y * (1.0 - (double)(num15 - num14) / (double)(num16 - num14)) + circle.Center.Y * ((double)(num15 - num14) / (double)(num16 - num14));
											// The diameter is interpolated with the same fraction,
											// so the circle grows or shrinks smoothly between
											// keys.
											jh = jh * (1.0 - (double)((double)(num15 - num14) / (double)(num16 - num14))) + keyValuePair2.Value.GetCircle().Diameter * ((double)(num15 - num14) / (double)(num16 - num14));
										}
										Ellipse element2 = new Ellipse
										{
											Width = num2 * jh,
											Height = num2 * jh,
											Fill = this.fillBrush,
											Stroke = this.accentBrush,
											StrokeThickness = 2.5
										};
										this.all.OverlayCanvas.Children.Add(element2);
										double num17 = num2 * x;
										double num18 = num3 * num10;
										element2.SetValue(Canvas.LeftProperty, num17 - element2.Width / 2.0);
										// The top offset uses the width, which equals the height
										// here because both come from num2 * jh.
										element2.SetValue(Canvas.TopProperty, num18 - element2.Width / 2.0);
									}
								}
								else
								{
									for (int num19 = num5; num19 <= num6; num19++)
									{
										RedactionEntry value2 = list.ElementAt<KeyValuePair<int, RedactionEntry>>(num19).Value;
										double num20 = num2 * (value2.GetRect().X + value2.GetRect().Width / 2.0);
										double num21 = num3 * (value2.GetRect().Y + value2.GetRect().Height / 2.0);
										if (num19 > num5)
										{
											Rect rect = list.ElementAt<KeyValuePair<int, RedactionEntry>>(num19 - 1).Value.GetRect();
											double num22 = num2 * (rect.X + rect.Width / 2.0);
											double num23 = num3 * (rect.Y + rect.Height / 2.0);
											Line element3 = new Line
											{
												X1 = num20,
												Y1 = num21,
												X2 = num22,
												Y2 = num23,
												StrokeThickness = 2.0,
												Stroke = this.accentBrush
											};
											this.all.OverlayCanvas.Children.Add(element3);
										}
										if (num >= list.ElementAt<KeyValuePair<int, RedactionEntry>>(num19).Key)
										{
											num4 = num19;
											flag2 = true;
										}
									}
									KeyValuePair<int, RedactionEntry> keyValuePair3 = default(KeyValuePair<int, RedactionEntry>);
									if (!flag2)
									{
										keyValuePair3 = list.ElementAt<KeyValuePair<int, RedactionEntry>>(num6);
										flag2 = true;
									}
									else if (num4 > -1)
									{
										keyValuePair3 = list.ElementAt<KeyValuePair<int, RedactionEntry>>(num4);
										flag2 = true;
									}
									else
									{
										flag2 = false;
									}
									if (flag2)
									{
										Rect rect2 = keyValuePair3.Value.GetRect();
										if (list.Count - 1 > num4)
										{
											KeyValuePair<int, RedactionEntry> keyValuePair4 = list.ElementAt<KeyValuePair<int, RedactionEntry>>(num4 + 1);
											Rect rect3 = keyValuePair4.Value.GetRect();
											double num24;
											if (rect3.X - rect2.X != 0.0)
											{
												double num25 = (double)keyValuePair4.Value.GetRect().Y;
												rect3 = keyValuePair4.Value.GetRect();
												double num26 = num25 - rect2.Y;
												rect3 = keyValuePair4.Value.GetRect();
												num24 = num26 / (rect3.X - rect2.X);
											}
											else
											{
												num24 = 0.0;
											}
											int num27 = 0;
											int num28 = num - keyValuePair3.Key;
											int num29 = keyValuePair4.Key - keyValuePair3.Key;
											// Each interpolated value is truncated to whole
											// pixels. Y below uses the already interpolated X on
											// the line between the two boxes' corners, or the same
											// fraction when both corners share X.
											rect2.X = (double)((int)(rect2.X * (1.0 - (double)(num28 - num27) / (double)(num29 - num27)) + (double)keyValuePair4.Value.GetRect().X * ((double)(num28 - num27) / (double)(num29 - num27))));
											rect2.Y = (double)((int)(num24 * (rect2.X - (double)keyValuePair4.Value.GetRect().X) + (double)keyValuePair4.Value.GetRect().Y));
											if (rect3.X - keyValuePair3.Value.GetRect().X == 0.0)
												rect2.Y = (double)((int)(keyValuePair3.Value.GetRect().Y * (1.0 - (double)(num28 - num27) / (double)(num29 - num27)) + rect3.Y * ((double)(num28 - num27) / (double)(num29 - num27))));
											double num30 = (int)(rect2.Width * (1.0 - (double)(num28 - num27) / (double)(num29 - num27)) + keyValuePair4.Value.GetRect().Width * ((double)(num28 - num27) / (double)(num29 - num27)));
											double num31 = (int)(rect2.Height * (1.0 - (double)(num28 - num27) / (double)(num29 - num27)) + keyValuePair4.Value.GetRect().Height * ((double)(num28 - num27) / (double)(num29 - num27)));
											// These checks look at the box's stored size before
											// interpolation. A negative stored width or height
											// makes the drawn size 0.
											if (rect2.Width < 0.0)
											{
												num30 = 0.0;
											}
											if (rect2.Height < 0.0)
											{
												num31 = 0.0;
											}
											rect2.Width = num30;
											rect2.Height = num31;
										}
										Rectangle element4 = new Rectangle
										{
											Width = num2 * rect2.Width,
											Height = num3 * rect2.Height,
											Stroke = this.accentBrush,
											Fill = this.fillBrush,
											StrokeThickness = 2.5
										};
										this.all.OverlayCanvas.Children.Add(element4);
										double num32 = num2 * rect2.X;
										double num33 = num3 * rect2.Y;
										element4.SetValue(Canvas.LeftProperty, num32);
										element4.SetValue(Canvas.TopProperty, num33);
									}
								}
							}
						}
						if (this.exportController.UseCustomShape)
						{
							this.RedrawDetections();
						}
						// The frame image is assigned after the overlays are rebuilt, so a thrown
						// exception leaves the previous image on screen.
						using (System.Drawing.Bitmap bitmap = BitmapConverter.ToBitmap(mat2))
							this.all.FrameImage.Source = Helpers.ToBitmapSource(bitmap);
					}
					else if (this.currentMode == Helpers.Endpoints.RegionMode)
					{
						if (this.analyzer != null)
						{
							bool? isChecked = this.blurSettingsPage.QuarterToggle.IsChecked;
							int num34 = (int)this.blurSettingsPage.XSlider.Value;
							// The mask is built only when the X slider is above 5. At lower values
							// the unblurred frame is shown.
							if (num34 > 5)
							{
								int num35 = -1;
								int num36 = -1;
								int num37 = -1;
								// Exactly one of num35 and num36 is set, depending on head
								// tracking. Unused values stay at -1.
								bool? isChecked2 = this.detectionState.HeadTrackOnButton.IsChecked;
								if (isChecked2.GetValueOrDefault())
								{
									num35 = 1;
								}
								else
								{
									num36 = 0;
								}
								if (this.blurSettingsPage.FullToggle.IsChecked.GetValueOrDefault())
								{
									num37 = 2;
								}
								mat2 = this.analyzer.BuildMask(mat2, num36, num35, num37, num, new bool?(this.blurSettingsPage.HalfToggle.IsChecked.Value), isChecked, num34, this.blurSettingsPage.YSlider.Value, this.exportController.UseFullScreen);
							}
							this.all.ThumbnailCanvas.Children.Clear();
							this.DrawRegions(num2, num3);
						}
						using (System.Drawing.Bitmap bitmap = BitmapConverter.ToBitmap(mat2))
							this.all.ThumbnailImage.Source = Helpers.ToBitmapSource(bitmap);
					}
					this.IsFullScreen = true;
					mat2.Dispose();
				}
			}
			catch (Exception ex)
			{
				global::System.Windows.Forms.MessageBox.Show(ex.Message);
			}
		}

		private void ShowRegionMenu(object sender, MouseButtonEventArgs e)
		{
			try
			{
				FrameworkElement frameworkElement = e.Source as FrameworkElement;
				if (frameworkElement != null && frameworkElement is Polygon)
				{
					Polygon polygon = frameworkElement as Polygon;
					bool parsedResult = true;
					bool parsedResult2 = false;
					// The tag has the form key, separator, IsActive, as built in DrawRegions.
					// Field 1 is parsed as a boolean to restore the check state.
					string[] array = polygon.Tag.ToString().Split(new char[]
					{
						';'
					});
					if (array.Length > 1 && !Convert.ToBoolean(array[1], CultureInfo.InvariantCulture))
					{
						parsedResult = false;
						parsedResult2 = true;
					}
					// The previously highlighted polygon is restored before the new one is
					// highlighted. Inactive regions keep their highlight stroke.
					if (this.highlightPolygon != null && polygon != this.highlightPolygon)
					{
						string[] array2 = this.highlightPolygon.Tag.ToString().Split(new char[]
						{
							';'
						});
						if (array2.Length > 1 && !Convert.ToBoolean(array2[1], CultureInfo.InvariantCulture))
						{
							this.highlightPolygon.Stroke = this.highlightBrush;
						}
						this.highlightPolygon.Fill = this.clearBrush;
					}
					if (parsedResult2)
					{
						polygon.Stroke = this.highlightBrush;
					}
					polygon.Fill = this.highlightBrush;
					ContextMenu contextMenu = new ContextMenu();
					MenuItem menuItem = new MenuItem
					{
						Header = StringTable.GetString338(),
						IsCheckable = true,
						IsChecked = parsedResult,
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
						IsChecked = parsedResult2,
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

		private void MenuItemMouseLeave(object sender, MouseEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			if (menuItem != null)
			{
				menuItem.Foreground = new SolidColorBrush(Colors.Black);
			}
		}

		private void MenuItemMouseEnter(object sender, MouseEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			if (menuItem != null)
			{
				menuItem.Foreground = new SolidColorBrush(Colors.White);
			}
		}

		private void RemoveSelectedRegion(object sender, RoutedEventArgs e)
		{
			if (this.highlightPolygon != null)
			{
				this.analyzer.RemoveRegion(this.highlightPolygon.Tag.ToString());
				int input = (int)this.all.PositionSlider.Value;
				this.DrawResults(this.currentFrame.Clone(), input);
			}
		}

		private void OnRegionOptionChecked(object sender, EventArgs e)
		{
			try
			{
				MenuItem menuItem = (MenuItem)sender;
				if (menuItem != null && this.highlightPolygon != null)
				{
					// The choice is made by matching the header text against a string table entry,
					// so the headers in ShowRegionMenu must contain that text.
					if (menuItem.Header.ToString().Contains(StringTable.GetString341()))
					{
						this.analyzer.SetRegionActive(this.highlightPolygon.Tag.ToString(), false);
					}
					else
					{
						this.analyzer.SetRegionActive(this.highlightPolygon.Tag.ToString(), true);
					}
					int input = (int)this.all.PositionSlider.Value;
					this.DrawResults(this.currentFrame.Clone(), input);
				}
			}
			catch
			{
			}
			// The highlight is cleared even if the handler throws, so the next click starts a new
			// selection.
			this.highlightPolygon = null;
		}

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
						string[] array = this.highlightPolygon.Tag.ToString().Split(new char[]
						{
							';'
						});
						if (array.Length > 1 && !Convert.ToBoolean(array[1], CultureInfo.InvariantCulture))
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

		private void DrawRegions(double num, double num2)
		{
			// The regions are rebuilt, so any earlier highlighted polygon no longer exists on the
			// canvas.
			this.highlightPolygon = null;
			foreach (KeyValuePair<string, ObjectTracker> keyValuePair in this.analyzer.GetRegions())
			{
				SolidColorBrush solidColorBrush = this.clearBrush;
				bool flag = keyValuePair.Value.IsActive;
				if (!flag)
				{
					solidColorBrush = this.highlightBrush;
				}
				Polygon polygon = new Polygon
				{
					StrokeThickness = 3.0,
					Stroke = solidColorBrush,
					Fill = this.clearBrush,
					Tag = keyValuePair.Key + StringTable.GetString278() + flag.ToString()
				};
				PointCollection pointCollection = new PointCollection();
				foreach (global::OpenCvSharp.Point point in keyValuePair.Value.GetPoints())
				{
					pointCollection.Add(new Point(num * point.X, num2 * point.Y));
				}
				polygon.Points = pointCollection;
				this.all.ThumbnailCanvas.Children.Add(polygon);
			}
			// The region being drawn shows every point as a dot, with lines between them. The
			// first dot is added last so it sits on top and takes the click that closes the
			// region.
			if (this.currentRegion.GetPoints().Count > 0)
			{
				int num3 = 15;
				Ellipse ellipse = new Ellipse
				{
					Width = (double)num3,
					Height = (double)num3,
					Fill = this.accentBrush,
					Stroke = this.accentBrush,
					StrokeThickness = 2.0
				};
				// num3 / 2 is integer division, so the 15-pixel dot is offset by 7 pixels, not
				// 7.5.
				double num4 = num * this.currentRegion.GetPoints()[0].X - (double)(num3 / 2);
				double num5 = num2 * this.currentRegion.GetPoints()[0].Y - (double)(num3 / 2);
				ellipse.SetValue(Canvas.LeftProperty, num4);
				ellipse.SetValue(Canvas.TopProperty, num5);
				ellipse.MouseLeftButtonDown += this.FinishRegion;
				if (this.currentRegion.GetPoints().Count > 1)
				{
					for (int i = 1; i < this.currentRegion.GetPoints().Count; i++)
					{
						Ellipse ellipse2 = new Ellipse
						{
							Width = (double)num3,
							Height = (double)num3,
							Fill = this.accentBrush,
							Stroke = this.accentBrush,
							StrokeThickness = 2.0
						};
						double num6 = num * this.currentRegion.GetPoints()[i].X - (double)(num3 / 2);
						double num7 = num2 * this.currentRegion.GetPoints()[i].Y - (double)(num3 / 2);
						ellipse2.SetValue(Canvas.LeftProperty, num6);
						ellipse2.SetValue(Canvas.TopProperty, num7);
						this.all.ThumbnailCanvas.Children.Add(ellipse2);
						Line element = new Line
						{
							StrokeThickness = 3.0,
							Stroke = this.accentBrush,
							X1 = num * this.currentRegion.GetPoints()[i - 1].X,
							Y1 = num2 * this.currentRegion.GetPoints()[i - 1].Y,
							X2 = num * this.currentRegion.GetPoints()[i].X,
							Y2 = num2 * this.currentRegion.GetPoints()[i].Y
						};
						this.all.ThumbnailCanvas.Children.Add(element);
					}
				}
				this.all.ThumbnailCanvas.Children.Add(ellipse);
			}
		}

		private void FinishRegion(object sender, EventArgs e)
		{
			// A region needs at least three points. With fewer, the points are discarded without
			// creating a region.
			if (this.currentRegion.GetPoints().Count > 2)
			{
				// Closes the polygon by repeating the first point, unless it is already repeated.
				if (this.currentRegion.GetPoints()[this.currentRegion.GetPoints().Count - 1] != this.currentRegion.GetPoints()[0])
				{
					this.currentRegion.GetPoints().Add(this.currentRegion.GetPoints()[0]);
				}
				// The key is the current Unix time in seconds. Two regions finished within the
				// same second would collide on Add.
				this.analyzer.GetRegions().Add(DateTimeOffset.Now.ToUnixTimeSeconds().ToString(), new ObjectTracker(this.currentRegion));
			}
			this.currentRegion.GetPoints().Clear();
			this.currentRegion.IsActive = true;
			int input = (int)this.all.PositionSlider.Value;
			this.DrawResults(this.currentFrame.Clone(), input);
		}

		private void BeginAnalysis(string text, int num)
		{
			this.defaultFrameHeight = num;
			this.ExportFileName = text;
			this.ExportStatusText = text;
			this.PublishStateMessage(false);
			this.exportPanel.AppendLog(System.IO.Path.GetFileName(this.ExportFileName), false);
		}

		private void DispatchToUi(string text, int num)
		{
			ExportControl.ExportWorker @object = new ExportControl.ExportWorker();
			@object.owner = this;
			@object.path = text;
			@object.state = num;
			// Invoke blocks the calling thread until the export step has run on the UI thread.
			base.Dispatcher.Invoke(new Action(@object.ExecuteExport));
		}

		private void ShowResultPage()
		{
			if (this.fileChecker.TryOpen(this.ExportFileName))
			{
				this.BackButton.Visibility = Visibility.Visible;
				this.ReturnPanel.Visibility = Visibility.Collapsed;
				this.MainFrame.Navigate(this.languageSelector);
				this.RefreshPreview();
				this.ReportFeatureSelection();
				this.StartButton.Visibility = Visibility.Visible;
				// The first frame is rendered here only when audio import is on and the mode is
				// neither batch nor manual.
				if (this.AudioImportCheckBox.IsChecked.GetValueOrDefault() && this.defaultFrameHeight != Helpers.Endpoints.BatchMode && this.defaultFrameHeight != Helpers.Endpoints.ManualMode)
				{
					this.DrawResults(this.fileChecker.ReadFrameAt(this.ComputeFrameOffset(0)), 0);
					// Background priority lets the preview render before RaiseLoaded runs.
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

		private void LaunchEncoder(string text, string text2, string text3)
		{
			string arguments = StringTable.GetString343() + text + StringTable.GetString344() + this.exportFilePath + StringTable.GetString345() + text2 + StringTable.GetString346();
			this.encoderProcess = new Process();
			this.encoderProcess.StartInfo.FileName = string.Format(StringTable.GetString347(), new object[0]);
			this.encoderProcess.StartInfo.Arguments = arguments;
			this.encoderProcess.StartInfo.WorkingDirectory = text3;
			// Both streams are redirected so their output arrives through events. Reading starts
			// only after Start, as Process requires.
			this.encoderProcess.StartInfo.RedirectStandardOutput = true;
			this.encoderProcess.StartInfo.RedirectStandardError = true;
			this.encoderProcess.StartInfo.UseShellExecute = false;
			this.encoderProcess.StartInfo.CreateNoWindow = true;
			this.encoderProcess.EnableRaisingEvents = true;
			this.encoderProcess.Exited += this.GetSourceFileName;
			this.encoderProcess.ErrorDataReceived += this.OnOutputReceived;
			this.encoderProcess.OutputDataReceived += this.OnErrorReceived;
			this.encoderProcess.Start();
			this.encoderProcess.BeginOutputReadLine();
			this.encoderProcess.BeginErrorReadLine();
		}

		private string BuildCommandArguments(string text, double num, int num2, int num3, bool isRecording)
		{
			string text2 = StringTable.GetString348();
			// The strength choice depends on the probed value num. A value of 1 or less selects
			// the empty option, and the Strength mode can then replace it.
			if (num <= 1.0)
			{
				text2 = StringTable.GetString12();
			}
			if (this.exportController.Strength == 1)
			{
				if (num >= 12.0)
				{
					text2 = StringTable.GetString349();
				}
			}
			else if (this.exportController.Strength == 2)
			{
				if (num >= 5.0)
				{
					text2 = StringTable.GetString348();
				}
			}
			else if (num > 2.0 && num < 50.0)
			{
				text2 = StringTable.GetString350() + num.ToString(CultureInfo.InvariantCulture);
			}
			string text3 = StringTable.GetString351();
			string text4 = StringTable.GetString352();
			string str = StringTable.GetString12();
			string str2 = StringTable.GetString12();
			// The reverse variant applies only on the recording pass. RunAnalysis calls this a
			// second time with isRecording false to build the follow-up arguments.
			if (this.exportController.Reverse && isRecording)
			{
				text3 = StringTable.GetString353();
				text4 = StringTable.GetString354();
				if (this.analyzer.IsInitialized())
				{
					str = StringTable.GetString355();
					text3 = StringTable.GetString356();
				}
				else
				{
					str = StringTable.GetString357();
					text3 = StringTable.GetString358();
				}
			}
			// With audio import on, this method also sets isExportActive and exportFilePath as
			// side effects. The first call in RunAnalysis must therefore happen before anything
			// reads those fields.
			if (this.AudioImportCheckBox.IsChecked.GetValueOrDefault())
			{
				str2 = StringTable.GetString359() + this.logoPathPrimary + StringTable.GetString360();
				this.isExportActive = true;
				this.exportFilePath = this.logoPathPrimary + StringTable.GetString361();
			}
			string text5 = str + StringTable.GetString343() + text + StringTable.GetString362() + text3 + StringTable.GetString363() + text2 + StringTable.GetString307() + text4 + StringTable.GetString364() + this.logoPathPrimary + StringTable.GetString365() + str2 + StringTable.GetString366();
			// Downscaling applies only above 1024 wide and 320 high, and only when the controller
			// is not enabled. Otherwise the default arguments in text5 stand, or the enabled
			// variant below is used.
			if (num2 > 1024 && num3 > 320 && !this.exportController.Enabled)
			{
				// Scales so the width becomes exactly 1024 while keeping the aspect ratio.
				// 1920x1080 gives factor 0.5333, so the output is 1024x576 and num7 = 0.5625.
				double num4 = 1024.0 / (double)num2;
				int num5 = (int)Math.Round(num4 * (double)num2);
				int num6 = (int)Math.Round(num4 * (double)num3);
				if (num6 > 0 && num6 > 0)
				{
					double num7 = (double)num6 / (double)num5;
					if (text3 == StringTable.GetString356())
					{
						text5 = str + StringTable.GetString343() + text + StringTable.GetString367() + num5.ToString() + StringTable.GetString79() + num6.ToString() + StringTable.GetString368() + text3 + StringTable.GetString363() + text4 + text2 + StringTable.GetString364() + this.logoPathPrimary + StringTable.GetString365() + str2 + StringTable.GetString366();
					}
					else if (text3 == StringTable.GetString358())
					{
						text5 = str + StringTable.GetString343() + text + StringTable.GetString369() + num5.ToString() + StringTable.GetString370() + num6.ToString() + StringTable.GetString368() + text3 + StringTable.GetString363() + text2 + StringTable.GetString364() + this.logoPathPrimary + StringTable.GetString365() + str2 + StringTable.GetString366();
					}
					else
					{
						text5 = str + StringTable.GetString343() + text + StringTable.GetString362() + text3 + StringTable.GetString363() + text2 + StringTable.GetString371() + num5.ToString() + StringTable.GetString372() + num6.ToString() + StringTable.GetString373() + num7.ToString() + StringTable.GetString307() + text4 + StringTable.GetString364() + this.logoPathPrimary + StringTable.GetString365() + str2 + StringTable.GetString366();
					}
				}
			}
			else if (this.exportController.Enabled)
			{
				text5 = str + StringTable.GetString343() + text + StringTable.GetString362() + text3 + StringTable.GetString363() + text2 + StringTable.GetString307() + text4 + StringTable.GetString374() + this.logoPathPrimary + StringTable.GetString365() + str2 + StringTable.GetString366();
			}
			return text5;
		}

		private void StartAnalysisProcess(string text, string text2)
		{
			ExportControl.ProcessCallbacks @object = new ExportControl.ProcessCallbacks();
			@object.owner = this;
			@object.path = text2;
			// Any running encoder is killed first, because the field holds only one process and
			// the old one would be orphaned.
			if (this.encoderProcess != null && !this.encoderProcess.HasExited)
			{
				this.encoderProcess.Kill();
			}
			this.encoderProcess = new Process();
			this.encoderProcess.StartInfo.FileName = string.Format(StringTable.GetString347(), new object[0]);
			this.encoderProcess.StartInfo.Arguments = text;
			this.encoderProcess.StartInfo.WorkingDirectory = this.applicationFolder;
			this.encoderProcess.StartInfo.RedirectStandardOutput = true;
			this.encoderProcess.StartInfo.RedirectStandardError = true;
			this.encoderProcess.StartInfo.UseShellExecute = false;
			this.encoderProcess.StartInfo.CreateNoWindow = true;
			this.encoderProcess.EnableRaisingEvents = true;
			this.encoderProcess.Exited += this.HandleUpdateRequested;
			this.encoderProcess.ErrorDataReceived += @object.OnProcessOutput;
			this.encoderProcess.OutputDataReceived += @object.OnErrorOutput;
			this.encoderProcess.Start();
			this.encoderProcess.BeginOutputReadLine();
			this.encoderProcess.BeginErrorReadLine();
		}

		private void RunAnalysis(string text)
		{
			// A timestamp-based base name is used for the output files. Files left over with that
			// name, including the second-pass file, are deleted first.
			this.logoPathPrimary = DateTime.Now.ToString(StringTable.GetString375()) + StringTable.GetString376();
			int num = -1;
			int num2 = -1;
			bool flag = false;
			double num3 = -1.0;
			try
			{
				if (File.Exists(this.applicationFolder + StringTable.GetString331() + this.logoPathPrimary))
				{
					File.Delete(this.applicationFolder + StringTable.GetString331() + this.logoPathPrimary);
				}
				if (File.Exists(this.applicationFolder + StringTable.GetString331() + this.logoPathPrimary + StringTable.GetString361()))
				{
					File.Delete(this.applicationFolder + StringTable.GetString331() + this.logoPathPrimary + StringTable.GetString361());
				}
			}
			catch
			{
			}
			try
			{
				// The probe fills the height, width, an audio flag and the value passed as num to
				// BuildCommandArguments. If it throws, they stay at -1 and false, and the export
				// continues with those defaults.
				this.ProbeVideoFile(text, ref num2, ref num, ref flag, ref num3);
				// Audio import needs an audio stream in the source, so the export stops and the
				// progress dialog closes.
				if (this.AudioImportCheckBox.IsChecked.GetValueOrDefault() && !flag)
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
			string text2 = this.BuildCommandArguments(text, num3, num2, num, true);
			string text3 = StringTable.GetString12();
			// The second-pass arguments are passed along and run after the first process.
			if (this.exportController.Reverse)
			{
				text3 = this.BuildCommandArguments(text, num3, num2, num, false);
			}
			this.StartAnalysisProcess(text2, text3);
		}
	}
}
