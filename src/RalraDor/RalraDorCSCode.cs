/*
 * Provides a tree node for one class-library entry, a dialog panel for C# initialisation code, and
 * a few shared constants. ClassItem shows a class name, an optional parent class and library, and
 * a delete button. After checks and a confirmation, that button removes the entry's id key from
 * the library JSON file and drops the node from the tree. RalraDorCSCode lets the user list extra
 * namespaces and assembly paths and type C# code, which is wrapped in an InitProp method taking
 * the target control. Save passes that method to csharp.EvalMethod and closes the host window with
 * a true DialogResult only when no error comes back.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace RalraDor
{
  public partial class RalraDor : Grid, INotifyPropertyChanged, IDisposable
  {
    public partial class ClassItem : TreeViewItem
    {
      /// <summary>
      /// Shows the class name. The delete handler also reads its text for the confirmation prompt.
      /// </summary>
      public TextBlock TB = new TextBlock()
      {
        Margin = new Thickness(2),
        VerticalAlignment = VerticalAlignment.Center,
      };
      /// <summary>
      /// The icon is loaded through a pack URI built from asmnm, so the image resolves only if
      /// Resources/Delete.png is compiled into that assembly as a resource.
      /// </summary>
      public dtovButton CMDeleteClass = new dtovButton()
      {
        Content = new Image()
        {
          Stretch = System.Windows.Media.Stretch.None,
          Source = new BitmapImage(new Uri(@"pack://application:,,,/" + asmnm + ";component/Resources/Delete.png", UriKind.Absolute))
        },
        Margin = new Thickness(2),
        ToolTip = "Delete class from the class library permanently",
        BorderThickness = new Thickness(0),
      };
      public ClassItem(ClassList lclass)
      {
        // Tag and ClassProperties hold the same ClassList. The delete handler uses
        // ClassProperties.id to find the JSON key to remove.
        Tag = lclass;
        ClassProperties = lclass;
        var p = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var I = new Image()
        {
          Stretch = System.Windows.Media.Stretch.None,
          Source = new BitmapImage(new Uri(@"pack://application:,,,/" + asmnm + ";component/Resources/Class.png", UriKind.Absolute))
        };
        // Nearest-neighbour scaling keeps the small bitmap icon from blurring when WPF scales it.
        RenderOptions.SetBitmapScalingMode(I, BitmapScalingMode.NearestNeighbor);
        p.Children.Add(I);
        TB.Text = lclass.name;
        p.Children.Add(TB);
        // The parent section appears only when both parentclass and parentlib are non-empty. With
        // just one set, the header is icon, name and delete button.
        if (!string.IsNullOrEmpty(lclass.parentclass) && !string.IsNullOrEmpty(lclass.parentlib))
        {
          p.Children.Add(new Label()
          {
            Content = ", Parent Class: " + lclass.parentclass,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
          });
          // Styled as a hyperlink (blue, underlined, hand cursor), but its text and click
          // behaviour are not set in this constructor.
          tbParent = new TextBlock() { Margin = new Thickness(3, 0, 0, 0), Foreground = new SolidColorBrush(Colors.Blue), TextDecorations = TextDecorations.Underline, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
          p.Children.Add(tbParent);
          p.Children.Add(new Label()
          {
            Content = " in " + lclass.parentlib,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
          });
          // Added empty here, next to the " in <library>" label.
          tbParentLib = new TextBlock() { Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
          p.Children.Add(tbParentLib);
        }
        p.Children.Add(CMDeleteClass);
        Header = p;
        CMDeleteClass.Click += delegate (object s, RoutedEventArgs a)
        {
          // Walks up the logical tree until it finds a TreeView, a ClassLibItem or null. Only a
          // ClassLibItem ancestor lets deletion go on, because its TB text is used as the library
          // file path.
          DependencyObject d = this.Parent;
          while (d != null && !(d is TreeView) && !(d is ClassLibItem))
          {
            d = (d as TreeViewItem).Parent;
          }
          if (d == null || !(d is ClassLibItem)) return;
          string libpath = (d as ClassLibItem).TB.Text;
          JObject lib = null;
          JToken classes = null;
          string libid = "";
          // Loads the library file, filling the lib root, the classes token and libid through the
          // ref parameters.
          _readClassLib(libpath, ref classes, ref libid, ref lib);
          // Deletion is refused when _ClassCount reports more than 2 for this class id, before the
          // user is even asked to confirm.
          if (_ClassCount(classes, ClassProperties.id) > 2)
          {
            System.Windows.MessageBox.Show("There are inheritors or properties of this type! Can't delete!");
            return;
          }
          if (System.Windows.MessageBox.Show("Delecte class " + TB.Text + " permanently? Program does not search class references in other libraries! Are you sure?", "!!! ???", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
          // Library classes are keyed by the id's string form. Only the first matching property is
          // removed, and the loop stops at once because removal changes the collection being
          // enumerated.
          foreach (var pr in (classes as JObject).Properties())
          {
            if (pr.Name == ClassProperties.id.ToString())
            {
              pr.Remove();
              break;
            }
          }
          // Overwrites the whole library file with lib's serialized text before the node is
          // detached from its parent tree item.
          File.WriteAllText(libpath, lib.ToString());
          (this.Parent as TreeViewItem).Items.Remove(this);
        };
      }
    }
    /// <summary>
    /// Holds the class tree for a selection dialog. Ok starts false, so a caller can tell whether a
    /// choice was confirmed.
    /// </summary>
    public class SelectClassContent : Grid
    {
      public TreeView ClassTree { get; set; }
      public bool Ok = false;
      public SelectClassContent()
      {
      }
    }
    /// <summary>
    /// Pairs a JSON code object with an integer order value.
    /// </summary>
    private class childcode { public int order { get; set; } public JObject code { get; set; } }
  }
  /// <summary>
  /// Dialog content for the C# code that initialises Control. The namespace and assembly lists feed
  /// CheckCode, and ControlName becomes the parameter name of the generated method.
  /// </summary>
  public class RalraDorCSCode : Grid, INotifyPropertyChanged
  {
    public System.Windows.FrameworkElement Control { get; set; }
    public string ControlName { get; set; }
    public List<nsp> namespaces { get; set; } = new List<nsp>();
    public DataGrid DGNameSpaces { get; set; } = new DataGrid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
    public class nsp { public string ns { get; set; } }
    public List<asm> assemblies { get; set; } = new List<asm>();
    public DataGrid DGAssemblies { get; set; } = new DataGrid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
    public class asm { public string anm { get; set; } }
    public dtovTextBox txCode { get; set; } = new dtovTextBox { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, AcceptsReturn = true };
    public dtovButton CMOk { get; set; } = new dtovButton() { Content = "Save", IsDefault = true, Width = 70, HorizontalAlignment = HorizontalAlignment.Center };
    public dtovButton CMCanc { get; set; } = new dtovButton() { Content = "Cancel", IsCancel = true, Width = 70, HorizontalAlignment = HorizontalAlignment.Center };
    public Label lbCode { get; set; } = new Label() { Content = "C-Sharp code. Should return " };
    public RalraDorCSCode(RalraDor dv)
    {
      HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
      VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
      Margin = new Thickness(3);
      // Seven rows: namespace header, namespace grid, assembly header, assembly grid, code label,
      // code editor (four times the height of each grid) and button row. The panel at row 0 needs
      // no SetRow call because 0 is the default.
      RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
      RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
      RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
      RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
      RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
      RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
      RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
      ColumnDefinitions.Add(new ColumnDefinition());
      ColumnDefinitions.Add(new ColumnDefinition());

      var sp = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
      var l = new Label() { Content = "Namespaces: (add in case of designer not found on Save)" };
      sp.Children.Add(l);
      // A span of 10 over two columns is clamped by Grid, so the element simply covers both
      // columns.
      SetColumnSpan(l, 10);
      SetColumnSpan(sp, 10);
      var b1 = new dtovButton() { Content = "Add", Margin = new Thickness(1) };
      sp.Children.Add(b1);
      var b2 = new dtovButton() { Content = "Remove", Margin = new Thickness(1) };
      sp.Children.Add(b2);
      Children.Add(sp);
      Children.Add(DGNameSpaces);
      SetRow(DGNameSpaces, 1);
      SetColumnSpan(DGNameSpaces, 10);
      DGNameSpaces.AutoGenerateColumns = true;
      DGNameSpaces.AutoGeneratingColumn += delegate (object s, DataGridAutoGeneratingColumnEventArgs a)
      {
        a.Column.Header = "Using";
      };
      DGNameSpaces.IsReadOnly = false;
      DGNameSpaces.CanUserAddRows = false;
      DGNameSpaces.CanUserDeleteRows = false;

      // The grid edits the nsp objects in place. CheckCode later reads the ns values straight from
      // the namespaces list.
      DGNameSpaces.SetBinding(DataGrid.ItemsSourceProperty, new Binding("namespaces") { Source = this, Mode = BindingMode.TwoWay });

      var sa = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
      var la = new Label() { Content = "Assemblies: (add in case of designer not found on Save)" };
      sa.Children.Add(la);
      SetColumnSpan(la, 10);
      SetColumnSpan(sa, 10);
      var ba1 = new dtovButton() { Content = "Add", Margin = new Thickness(1) };
      sa.Children.Add(ba1);
      var ba2 = new dtovButton() { Content = "Remove", Margin = new Thickness(1) };
      sa.Children.Add(ba2);
      Children.Add(sa);
      SetRow(sa, 2);
      Children.Add(DGAssemblies);
      SetRow(DGAssemblies, 3);
      SetColumnSpan(DGAssemblies, 10);
      DGAssemblies.AutoGenerateColumns = true;
      DGAssemblies.AutoGeneratingColumn += delegate (object s, DataGridAutoGeneratingColumnEventArgs a)
      {
        a.Column.Header = "Assembly name";
      };
      DGAssemblies.IsReadOnly = false;
      DGAssemblies.CanUserAddRows = false;
      DGAssemblies.CanUserDeleteRows = false;

      DGAssemblies.SetBinding(DataGrid.ItemsSourceProperty, new Binding("assemblies") { Source = this, Mode = BindingMode.TwoWay });
      Children.Add(lbCode);
      SetRow(lbCode, 4);
      SetColumnSpan(lbCode, 10);
      Children.Add(txCode);
      SetRow(txCode, 5);
      SetColumnSpan(txCode, 10);

      // Grid clamps out-of-range row and column indices. Both buttons end up in the last 25-pixel
      // row, Save in the first column and Cancel in the second.
      Children.Add(CMOk);
      SetRow(CMOk, 10);
      Children.Add(CMCanc);
      SetRow(CMCanc, 10);
      SetColumn(CMCanc, 10);
      b1.Click += delegate (object s, RoutedEventArgs a)
      {
        // If a blank entry already exists, it is selected instead of adding another, so repeated
        // clicks leave at most one blank row.
        foreach (var er in namespaces)
        {
          if (string.IsNullOrWhiteSpace(er.ns))
          {
            DGNameSpaces.Items.Refresh();
            DGNameSpaces.SelectedItem = er;
            return;
          }
        }

        var nnn = new nsp();
        nnn.ns = "";

        namespaces.Add(nnn);
        NotifyPropertyChanged("namespaces");
        // List<T> raises no collection-change events, so the grid has to be refreshed by hand to
        // show the new row before it is selected.
        DGNameSpaces.Items.Refresh();
        DGNameSpaces.SelectedItem = nnn;
        DGNameSpaces.Focus();
      };
      b2.Click += delegate (object s, RoutedEventArgs a)
      {
        // Nothing happens without a selection or when the user answers No. The prompt shows the
        // entry's current text.
        if (DGNameSpaces.SelectedItem != null && System.Windows.MessageBox.Show("Delete " + (DGNameSpaces.SelectedItem as nsp).ns + " ?", "Confirm!", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
          namespaces.Remove(DGNameSpaces.SelectedItem as nsp);
          DGNameSpaces.Items.Refresh();
        }
      };
      //Asssemblies
      ba1.Click += delegate (object s, RoutedEventArgs a)
      {
        // Same blank-row reuse as the namespace Add button, applied to assembly entries.
        foreach (var er in assemblies)
        {
          if (string.IsNullOrWhiteSpace(er.anm))
          {
            DGAssemblies.Items.Refresh();
            DGAssemblies.SelectedItem = er;
            return;
          }
        }

        var nnn = new asm();
        nnn.anm = "";

        assemblies.Add(nnn);
        NotifyPropertyChanged("assemblies");
        DGAssemblies.Items.Refresh();
        DGAssemblies.SelectedItem = nnn;
        DGAssemblies.Focus();
      };
      ba2.Click += delegate (object s, RoutedEventArgs a)
      {
        if (DGAssemblies.SelectedItem != null && System.Windows.MessageBox.Show("Delete " + (DGAssemblies.SelectedItem as asm).anm + " ?", "Confirm!", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
          assemblies.Remove(DGAssemblies.SelectedItem as asm);
          DGAssemblies.Items.Refresh();
        }
      };
      // Closes without setting DialogResult, so a ShowDialog caller gets false.
      CMCanc.Click += delegate (object s, RoutedEventArgs a)
      {
        var w = RalraDor.GetParentOfType<System.Windows.Window>(this);
        if (w != null) w.Close();
      };
      CMOk.Click += delegate (object s, RoutedEventArgs a)
      {
        // On failure CheckCode has already shown the error, and the window stays open so the code
        // can be edited.
        if (!CheckCode(dv)) return;
        var w = RalraDor.GetParentOfType<System.Windows.Window>(this);
        if (w != null)
        {
          w.DialogResult = true;
          w.Close();
        }
      };
    }
    public event PropertyChangedEventHandler PropertyChanged;
    public void NotifyPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
    /// <summary>
    /// Builds the using list and reference list, wraps txCode in InitProp and runs it against
    /// Control. It returns false after showing a message box when evaluation throws or sets
    /// ErrorMessage.
    /// </summary>
    public bool CheckCode(RalraDor dv)
    {
      List<string> ns = new List<string>();
      if (namespaces.Count > 0)
      {
        foreach (var n in namespaces)
        {
          if (!string.IsNullOrWhiteSpace(n.ns)) ns.Add(n.ns);
        }
      }
      // The three WPF namespaces are always appended when missing, so user code can use common WPF
      // types without listing them. Blank grid rows are skipped above.
      if (!ns.Contains("System.Windows")) ns.Add("System.Windows");
      if (!ns.Contains("System.Windows.Controls")) ns.Add("System.Windows.Controls");
      if (!ns.Contains("System.Windows.Media")) ns.Add("System.Windows.Media");

      var dte = (DTE)Package.GetGlobalService(typeof(DTE));

      List<string> asl = new List<string>();
      if (assemblies.Count > 0)
      {
        foreach (var n in assemblies)
        {
          if (!string.IsNullOrWhiteSpace(n.anm)) asl.Add(n.anm);
        }
      }
      //Active and referenced assemblies
      Assembly ca = Control.GetType().Assembly;
      if (!asl.Contains(ca.Location))
      {
        asl.Add(ca.Location);
        var ral = ca.GetReferencedAssemblies();
        foreach (var ra in ral)
        {
          // Referenced assemblies are matched to project assemblies by simple name. Unmatched ones
          // are resolved through _loadAssembly, and its location is added.
          var ppa = RalraDor.ProjectAssemblies.FirstOrDefault(w => w.assembly.GetName().Name == ra.Name);
          if (ppa != null)
          {
            if (!asl.Contains(ppa.location)) asl.Add(ppa.location);
          }
          else
          {
            ppa = RalraDorControl._loadAssembly(ra.Name, ra.FullName, "", true, dte,dv);
            if (!asl.Contains(ppa.location)) asl.Add(ppa.location);
          }
        }
      }
      //Xaml assembly
      ca = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(w => w.GetName().Name == "System.Xaml");
      if (ca != null && !asl.Contains(ca.Location))
      {
        asl.Add(ca.Location);
        var ral = ca.GetReferencedAssemblies();
        foreach (var ra in ral)
        {
          var ppa = RalraDor.ProjectAssemblies.FirstOrDefault(w => w.assembly.GetName().Name == ra.Name);
          if (ppa != null)
          {
            if (!asl.Contains(ppa.location)) asl.Add(ppa.location);
          }
          else
          {
            ppa = RalraDorControl._loadAssembly(ra.Name, ra.FullName, "", true, dte,dv);
            if (!asl.Contains(ppa.location)) asl.Add(ppa.location);
          }
        }
      }
      // Adds each remaining project assembly unless a same-named file is present after stripping
      // the shadow prefix. For example, with tmp_ralrador_shadow_assembly_Foo.dll already listed,
      // a project assembly at Foo.dll is skipped, so only one copy of Foo is referenced.
      if (RalraDor.ProjectAssemblies != null)
      {
        foreach (var passm in RalraDor.ProjectAssemblies)
        {
          if (passm != null && !asl.Contains(passm.location)
                && !asl.Any(w => Path.GetFileName(w).Replace("tmp_ralrador_shadow_assembly_", "") == Path.GetFileName(passm.location).Replace("tmp_ralrador_shadow_assembly_", ""))
                && !asl.Contains(passm.location))
            asl.Add(passm.location);
        }
      }

      // Takes the text before the first comma of the type's full name, so "My.Ui.Chart" stays
      // "My.Ui.Chart". It is combined with ControlName, e.g. "public void InitProp(My.Ui.Chart
      // chart1) {...}".
      var tname = Control.GetType().FullName.Split(',')[0].Trim();
      var met = "public void InitProp(" + tname + " " + ControlName + ") {" + txCode.Text + "}";

      try
      {
        // The control instance is the single argument, typed by its runtime type. Distinct removes
        // any duplicate paths left after the checks above.
        csharp.EvalMethod("InitProp", false, new object[] { Control }, new Type[] { Control.GetType() }, met, ns, asl.Distinct().ToList());
      }
      catch (Exception ex)
      {
        // Shows the exception message followed by csharp.LastCode and reports failure.
        System.Windows.MessageBox.Show(RalraDor.GetExceptionMessage(ex) + "\r\n\r\n" + csharp.LastCode);
        return false;
      }
      // Evaluation can fail without throwing, so a non-empty ErrorMessage is also treated as
      // failure.
      if (!string.IsNullOrWhiteSpace(csharp.ErrorMessage))
      {
        System.Windows.MessageBox.Show(csharp.ErrorMessage + "\r\n\r\n" + csharp.LastCode);
        return false;
      }
      return true;
    }
  }
  public enum ActionResult
  {
    Success,
    Error,
    Ignore
  }
  /// <summary>
  /// String constants holding brace-wrapped GUIDs, named by project kind.
  /// </summary>
  public static class ProjectTypes
  {
    public const string ASPNET_5 = "{8BB2217D-0F2D-49D1-97BC-3654ED321F3B}";
    public const string DOTNET_Core = "{9A19103F-16F7-4668-BE54-9A1E7A4F7556}";
    public const string WEBSITE_PROJECT = "{E24C65DC-7377-472B-9ABA-BC803B73C61A}";
    public const string UNIVERSAL_APP = "{262852C6-CD72-467D-83FE-5EEB1973A190}";
    public const string NODE_JS = "{9092AA53-FB77-4645-B42D-1CCCA6BD08BD}";
    public const string SSDT = "{00d1a9c2-b5f0-4af3-8072-f6c62b433612}";
  }

}
