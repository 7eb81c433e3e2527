/*
 * Builds tree nodes for browsing class libraries. A ClassLibItem shows one library name with
 * refresh and remove buttons, and it fills itself with ClassItem nodes only when it is first
 * expanded. Loading goes through _readClassLib, and the ClassList records it returns are nested by
 * matching each record's parentclass against other records' name. The refresh button puts the
 * placeholder child back and re-expands the node, so control passes through the same Expanded
 * handler again. The remove button hands the library name to the owning RalraDor and then detaches
 * the node.
 */
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalraDor
{
	public partial class RalraDor : Grid
	{
		/// <summary>
		/// A flat record of one class; _addchildrenclasses compares its parentclass with other
		/// records' name to build the hierarchy.
		/// </summary>
		public class ClassList
		{
			public string name { get; set; }

			public Guid id { get; set; }

			public string parentclass { get; set; }

			public string parentlib { get; set; }
		}

		public class ClassInfo
		{
			public Guid id { get; set; }

			public string name { get; set; }

			public string classlib { get; set; }
			public JObject jclass { get; set; }

			public string libnamespace { get; set; }
		}

		public class ClassLibItem : TreeViewItem
		{
			public TextBlock TB = new TextBlock() { Margin = new Thickness(2), FontWeight = FontWeights.Bold };

			public dtovButton CMRefresh = new dtovButton() { Content = new Image() { Stretch = Stretch.None, Source = new BitmapImage(new Uri($"pack://application:,,,/{asmnm};component/Resources/Refresh.png", UriKind.Absolute)) }, Margin = new Thickness(2), ToolTip = "Refresh list of classes", BorderThickness = new Thickness(0) };
			public dtovButton CMRemFromRecent = new dtovButton() { Content = new Image() { Stretch = Stretch.None, Source = new BitmapImage(new Uri($"pack://application:,,,/{asmnm};component/Resources/RemFrLst.png", UriKind.Absolute)) }, Margin = new Thickness(2), ToolTip = "Remove class library from the list or recent files", BorderThickness = new Thickness(0) };

			public ClassLibItem(string lib)
			{
				StackPanel sp = new StackPanel() { Orientation = Orientation.Horizontal };
				Image img = new Image() { Stretch = System.Windows.Media.Stretch.None, Source = new BitmapImage(new Uri("pack://application:,,,/" + asmnm + ";component/Resources/ClassLib.png", UriKind.Absolute)) };
				RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
				sp.Children.Add(img);
				TB.Text = lib;
				sp.Children.Add(TB);
				sp.Children.Add(CMRefresh);
				sp.Children.Add(CMRemFromRecent);
				Header = sp;

				RenderOptions.SetBitmapScalingMode(((Image)CMRefresh.Content), BitmapScalingMode.HighQuality);
				RenderOptions.SetBitmapScalingMode(((Image)CMRemFromRecent.Content), BitmapScalingMode.HighQuality);

				// This single placeholder child gives the node an expand arrow and marks it as not
				// yet loaded; the Expanded handler reads the library only while the placeholder is
				// present.
				Items.Add(new TreeViewItem() { Header = "Reading classes ..." });

				IsExpanded = false;

				Expanded += (s, a) =>
				{
					// Once the placeholder is gone, later Expanded events fall through without
					// reading again, including ones raised while child items are being expanded
					// below.
					if (Items.Count == 1 && Items[0] is TreeViewItem && ((TreeViewItem)Items[0]).Header is string && ((TreeViewItem)Items[0]).Header.ToString() == "Reading classes ...")
					{
						JToken jcls = null;
						JObject jlib = null;
						string libnamespace = "";

						List<ClassList> classes = _readClassLib(TB.Text, ref jcls, ref libnamespace, ref jlib);

						// A null result collapses the node and leaves the placeholder in place, so
						// the next expansion tries again.
						if (classes != null)
						{
							Items.Clear();

							// Each pass takes the first remaining record as a root and lets
							// _addchildrenclasses pull its descendants out of the list, so records
							// never reached as descendants become further roots.
							while (classes.Count > 0)
							{
								ClassList cls = classes.First();
								ClassItem cit = new ClassItem(cls);
								Items.Add(cit);
								classes.Remove(cls);

								_addchildrenclasses(classes, cls, cit);
								cit.IsExpanded = true;
							}
							IsExpanded = true;
						}
						else
							IsExpanded = false;
					}
				};

				CMRemFromRecent.Click += (s, a) =>
				{
					string cl = TB.Text;

					Grid g = GetParentOfType<Grid>(this);

					if (g == null)
						return;

					if (!(g.Tag is RalraDor))
						return;

					if (MessageBox.Show("Remove class library from the list of recent files?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
						return;

					((RalraDor)g.Tag).RemFileFromRecent(cl);

					if (Parent is ItemsControl)
						((ItemsControl)Parent).Items.Remove(this);
				};

				CMRefresh.Click += (s, a) =>
				{
					Items.Clear();
					// Setting IsExpanded to false first makes the later true a real change, so
					// Expanded fires even if the node was already open, and the handler then finds
					// the placeholder.
					IsExpanded = false;
					Items.Add(new TreeViewItem() { Header = "Reading classes ..." });
					IsExpanded = true;
				};
			}

			/// <summary>
			/// Example: records A, B with parentclass A, and C with parentclass B end up nested as
			/// A &gt; B &gt; C, all removed from classes; the ToList snapshot is needed because
			/// matches are removed from classes inside the loop.
			/// </summary>
			public static void _addchildrenclasses(List<ClassList> classes, ClassList cls, ClassItem cit)
			{
				foreach (var w in classes.Where(w => w.parentclass == cls.name).ToList())
				{
					ClassItem ccit = new ClassItem(w);
					cit.Items.Add(ccit);
					ccit.IsExpanded = true;
					classes.Remove(w);

					_addchildrenclasses(classes, w, ccit);
				}
			}
		}

		public partial class ClassItem : TreeViewItem
		{
			public TextBlock tbParent;
			public TextBlock tbParentLib;
			public ClassList ClassProperties;
		}

    }
}
