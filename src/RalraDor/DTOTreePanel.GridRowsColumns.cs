namespace RalraDor
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Data;


  public partial class DTOTreePanel : Grid, INotifyPropertyChanged
  {
    /// <summary>
    /// Builds one editor entry for a grid row definition: number label, height box, unit combo, and
    /// delete and insert buttons. With add false the entry goes into SPGridRows; with add true it
    /// goes into SPGridRowsAdd, whose entries UpdateGridRows writes as definitions tagged "added".
    /// A non-negative before inserts at that child index. Otherwise a non-negative after places the
    /// entry just behind that index. Otherwise the entry is appended.
    /// </summary>
    private void AddGridRow(GridUnitType utype = GridUnitType.Star, double height = 1, string no = "", bool add = false, int before=-1, int after=-1)
    {
      StackPanel spadddefnrow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };


      Label lbRowNo = new Label { Width = 33, HorizontalContentAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Content = no };

      TextBoxWithValue tbwv_rowheight = new TextBoxWithValue { Width = 70, Margin = new Thickness(3, 0, 0, 0), dValue = height };

      // Items in the order Auto, Pixel, Star get indexes 0, 1, 2. UpdateGridRows maps the indexes
      // back to units in the same order, so both must change together.
      dtovComboBox dp = new dtovComboBox { IsEditable = false, Width = 70, Margin = new Thickness(3, 0, 0, 0) };
      dp.Items.Add("Auto");
      dp.Items.Add("Pixel");
      dp.Items.Add("Star");

      // SelectedIndex is set before SelectionChanged is subscribed below, so building the editor
      // does not rewrite the grid. Any unit other than Star or Pixel is shown as Auto.
      switch (utype)
      {
        case GridUnitType.Star:
          dp.SelectedIndex = 2;
          break;
        case GridUnitType.Pixel:
          dp.SelectedIndex = 1;
          break;
        default:
          dp.SelectedIndex = 0;
          break;
      }

      dtovButton btndeldefnrow = new dtovButton { Content = "X", Width = 22, Margin = new Thickness(5, 0, 0, 0) };
      dtovButton btnadd2before = new dtovButton { Content = "*/", Width = 22, Margin = new Thickness(5, 0, 0, 0), ToolTip = "Insert column before" };
      dtovButton btnadd2after = new dtovButton { Content = "/*", Width = 22, Margin = new Thickness(5, 0, 0, 0), ToolTip = "Insert column before" };

      spadddefnrow.Children.Add(lbRowNo);
      spadddefnrow.Children.Add(tbwv_rowheight);
      spadddefnrow.Children.Add(dp);
      spadddefnrow.Children.Add(btndeldefnrow);
      spadddefnrow.Children.Add(btnadd2before);
      spadddefnrow.Children.Add(btnadd2after);

      if (add==false)
      {

        // These indexes count every child of the panel, including the first child that
        // LoadControlProperties keeps. They are panel positions, not grid row numbers.
        if (before>=0)
        {
          SPGridRows.Children.Insert(before, spadddefnrow);
        } else if (after>=0)
        {
          // Moves one past the clicked entry. Example: after = 2 in a panel of 4 children inserts
          // at 3. After = 3 becomes 4, which equals Count, so the entry is appended.
          after++;
          if (after >= SPGridRows.Children.Count)
            SPGridRows.Children.Add(spadddefnrow);
          else
            SPGridRows.Children.Insert(after, spadddefnrow);
        } else
          SPGridRows.Children.Add(spadddefnrow);
        

        #region handlers

        // Text is bound to the box's own dValue and commits only on focus loss. The grid is
        // therefore updated once per finished edit, not on every keystroke.
        var binding = new Binding("dValue") { Source = tbwv_rowheight, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
        binding.ValidationRules.Add(new TextBoxWithValueValidationRule { ValidationStep = ValidationStep.UpdatedValue });
        tbwv_rowheight.SetBinding(TextBox.TextProperty, binding);
        // Hook that pushes the committed height into the grid. It always returns ValidResult, so
        // it never rejects a value.
        tbwv_rowheight.ValidateFunc = (be) => { UpdateGridRows(); return System.Windows.Controls.ValidationResult.ValidResult; };

        dp.SelectionChanged += delegate (object ss, SelectionChangedEventArgs aa) { UpdateGridRows(); };

        btndeldefnrow.Click += delegate (object ss, RoutedEventArgs aa)
        {
          // Nothing changes unless the user answers Yes.
          if (MessageBox.Show("Delete Grid Row N " + (lbRowNo.Content??"").ToString() + " ?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
          // Only the editor entry is removed. UpdateGridRows then rewrites the definitions by
          // position and drops the surplus one at the end. Child elements keep their Grid.Row
          // values.
          SPGridRows.Children.Remove(spadddefnrow);
          UpdateGridRows();

          // The change flag is set only when this panel sits inside a RalraDor.
          RalraDor CurrentDTOV = RalraDor.GetParentOfType<RalraDor>(this);
          if (CurrentDTOV != null)
            CurrentDTOV.HasChanges = true;
        };

        btnadd2before.Click += delegate (object ss, RoutedEventArgs aa)
        {
          // The index is looked up at click time because earlier inserts and deletes move this
          // entry. New rows start as 1 Star with an empty label, and UpdateGridRows numbers them.
          AddGridRow(GridUnitType.Star, 1, "", false, SPGridRows.Children.IndexOf(spadddefnrow)); UpdateGridRows();
          RalraDor CurrentDTOV = RalraDor.GetParentOfType<RalraDor>(this);
          if (CurrentDTOV != null)
            CurrentDTOV.HasChanges = true;
        };
        btnadd2after.Click += delegate (object ss, RoutedEventArgs aa) 
        { 
          AddGridRow(GridUnitType.Star, 1, "", false, -1, SPGridRows.Children.IndexOf(spadddefnrow)); UpdateGridRows();
          RalraDor CurrentDTOV = RalraDor.GetParentOfType<RalraDor>(this);
          if (CurrentDTOV != null)
            CurrentDTOV.HasChanges = true;
        };

        #endregion

      }
      else
      {
        if (before >= 0)
        {
          SPGridRowsAdd.Children.Insert(before, spadddefnrow);
        }
        else if (after >= 0)
        {
          after++;
          if (after >= SPGridRowsAdd.Children.Count)
            SPGridRowsAdd.Children.Add(spadddefnrow);
          else
            SPGridRowsAdd.Children.Insert(after, spadddefnrow);
        }
        else
          SPGridRowsAdd.Children.Add(spadddefnrow);

        #region handlers

        var binding = new Binding("dValue") { Source = tbwv_rowheight, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
        binding.ValidationRules.Add(new TextBoxWithValueValidationRule { ValidationStep = ValidationStep.UpdatedValue });
        tbwv_rowheight.SetBinding(TextBox.TextProperty, binding);
        tbwv_rowheight.ValidateFunc = (be) => { UpdateGridRows(); return System.Windows.Controls.ValidationResult.ValidResult; };

        dp.SelectionChanged += delegate (object ss, SelectionChangedEventArgs aa) { UpdateGridRows(); };

        btndeldefnrow.Click += delegate (object ss, RoutedEventArgs aa)
        {
          if (MessageBox.Show("Delete Grid Row N " + (lbRowNo.Content ?? "").ToString() + " ?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
          SPGridRowsAdd.Children.Remove(spadddefnrow);
          UpdateGridRows();
          RalraDor CurrentDTOV = RalraDor.GetParentOfType<RalraDor>(this);
          if (CurrentDTOV != null)
            CurrentDTOV.HasChanges = true;
        };

        btnadd2before.Click += delegate (object ss, RoutedEventArgs aa)
        {
          // In the added section, inserts ask for confirmation first, unlike in the base section.
          if (MessageBox.Show("Insert new Grid Row before N " + (lbRowNo.Content ?? "").ToString() + " ?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
          AddGridRow(GridUnitType.Star, 1, "", true, SPGridRowsAdd.Children.IndexOf(spadddefnrow)); UpdateGridRows();
          RalraDor CurrentDTOV = RalraDor.GetParentOfType<RalraDor>(this);
          if (CurrentDTOV != null)
            CurrentDTOV.HasChanges = true;
        };
        btnadd2after.Click += delegate (object ss, RoutedEventArgs aa)
        {
          if (MessageBox.Show("Insert new Grid Row after N " + (lbRowNo.Content ?? "").ToString() + " ?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
          AddGridRow(GridUnitType.Star, 1, "", true, -1, SPGridRowsAdd.Children.IndexOf(spadddefnrow)); UpdateGridRows();
          RalraDor CurrentDTOV = RalraDor.GetParentOfType<RalraDor>(this);
          if (CurrentDTOV != null)
            CurrentDTOV.HasChanges = true;
        };
        #endregion
      }
    }

    /// <summary>
    /// Column counterpart of AddGridRow. It uses the same before and after placement and the same
    /// split between SPGridColumns and SPGridColumnsAdd.
    /// </summary>
    private void AddGridColumn(GridUnitType utype = GridUnitType.Star, double width = 1, string no = "", bool add = false, int before = -1, int after = -1)
    {
      StackPanel spadddefncol = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };


      Label lbColNo = new Label { Width = 33, HorizontalContentAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Content = no };

      TextBoxWithValue tbwv_colwidth = new TextBoxWithValue { Width = 70, Margin = new Thickness(3, 0, 0, 0), dValue = width };

      // This index order must match the switch in UpdateGridColumns: 0 Auto, 1 Pixel, 2 Star.
      dtovComboBox dp = new dtovComboBox { IsEditable = false, Width = 70, Margin = new Thickness(3, 0, 0, 0) };
      dp.Items.Add("Auto");
      dp.Items.Add("Pixel");
      dp.Items.Add("Star");

      // Runs before SelectionChanged is subscribed, so setting the initial unit does not trigger
      // UpdateGridColumns.
      switch (utype)
      {
        case GridUnitType.Star:
          dp.SelectedIndex = 2;
          break;
        case GridUnitType.Pixel:
          dp.SelectedIndex = 1;
          break;
        default:
          dp.SelectedIndex = 0;
          break;
      }

      dtovButton btndeldefncol = new dtovButton { Content = "X", Width = 22, Margin = new Thickness(5, 0, 0, 0) , ToolTip="Delete column"};
      dtovButton btnadd2before = new dtovButton { Content = "*/", Width = 22, Margin = new Thickness(5, 0, 0, 0), ToolTip = "Insert column before" };
      dtovButton btnadd2after = new dtovButton { Content = "/*", Width = 22, Margin = new Thickness(5, 0, 0, 0), ToolTip = "Insert column before" };

      spadddefncol.Children.Add(lbColNo);
      spadddefncol.Children.Add(tbwv_colwidth);
      spadddefncol.Children.Add(dp);
      spadddefncol.Children.Add(btndeldefncol);
      spadddefncol.Children.Add(btnadd2before);
      spadddefncol.Children.Add(btnadd2after);

      if (add == false)
      {

        if (before >= 0)
        {
          SPGridColumns.Children.Insert(before, spadddefncol);
        }
        else if (after >= 0)
        {
          // Example: after = 1 in a panel of 3 children inserts at 2. After = 2 becomes 3, equal
          // to Count, so the entry is appended.
          after++;
          if (after >= SPGridColumns.Children.Count)
            SPGridColumns.Children.Add(spadddefncol);
          else
            SPGridColumns.Children.Insert(after, spadddefncol);
        }
        else
          SPGridColumns.Children.Add(spadddefncol);


        #region handlers

        // Commits on focus loss only, so the column width is written once per finished edit.
        var binding = new Binding("dValue") { Source = tbwv_colwidth, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
        binding.ValidationRules.Add(new TextBoxWithValueValidationRule { ValidationStep = ValidationStep.UpdatedValue });
        tbwv_colwidth.SetBinding(TextBox.TextProperty, binding);
        tbwv_colwidth.ValidateFunc = (be) => { UpdateGridColumns(); return System.Windows.Controls.ValidationResult.ValidResult; };

        dp.SelectionChanged += delegate (object ss, SelectionChangedEventArgs aa) { UpdateGridColumns(); };

        btndeldefncol.Click += delegate (object ss, RoutedEventArgs aa)
        {
          if (MessageBox.Show("Delete Grid Column N " + (lbColNo.Content ?? "").ToString() + " ?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
          // Only the editor entry goes. UpdateGridColumns rewrites the definitions in order and
          // trims the last one.
          SPGridColumns.Children.Remove(spadddefncol);
          UpdateGridColumns();
          RalraDor CurrentDTOV = RalraDor.GetParentOfType<RalraDor>(this);
          if (CurrentDTOV != null)
            CurrentDTOV.HasChanges = true;
        };

        btnadd2before.Click += delegate (object ss, RoutedEventArgs aa) 
        { 
          // The position is read when clicked, since other inserts and deletes shift this entry.
          AddGridColumn(GridUnitType.Star, 1, "", false, SPGridColumns.Children.IndexOf(spadddefncol)); UpdateGridColumns();
          RalraDor CurrentDTOV = RalraDor.GetParentOfType<RalraDor>(this);
          if (CurrentDTOV != null)
            CurrentDTOV.HasChanges = true;
        };
        btnadd2after.Click += delegate (object ss, RoutedEventArgs aa) 
        { 
          AddGridColumn(GridUnitType.Star, 1, "", false, -1, SPGridColumns.Children.IndexOf(spadddefncol)); UpdateGridColumns(); 
          RalraDor CurrentDTOV = RalraDor.GetParentOfType<RalraDor>(this);
          if (CurrentDTOV != null)
            CurrentDTOV.HasChanges = true;
        };

        #endregion

      }
      else
      {
        if (before >= 0)
        {
          SPGridColumnsAdd.Children.Insert(before, spadddefncol);
        }
        else if (after >= 0)
        {
          after++;
          if (after >= SPGridColumnsAdd.Children.Count)
            SPGridColumnsAdd.Children.Add(spadddefncol);
          else
            SPGridColumnsAdd.Children.Insert(after, spadddefncol);
        }
        else
          SPGridColumnsAdd.Children.Add(spadddefncol);

        #region handlers

        var binding = new Binding("dValue") { Source = tbwv_colwidth, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
        binding.ValidationRules.Add(new TextBoxWithValueValidationRule { ValidationStep = ValidationStep.UpdatedValue });
        tbwv_colwidth.SetBinding(TextBox.TextProperty, binding);
        tbwv_colwidth.ValidateFunc = (be) => { UpdateGridColumns(); return System.Windows.Controls.ValidationResult.ValidResult; };

        dp.SelectionChanged += delegate (object ss, SelectionChangedEventArgs aa) { UpdateGridColumns(); };

        btndeldefncol.Click += delegate (object ss, RoutedEventArgs aa)
        {
          if (MessageBox.Show("Delete Grid Column N " + (lbColNo.Content ?? "").ToString() + " ?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
          SPGridColumnsAdd.Children.Remove(spadddefncol);
          UpdateGridColumns();
          RalraDor CurrentDTOV = RalraDor.GetParentOfType<RalraDor>(this);
          if (CurrentDTOV != null)
            CurrentDTOV.HasChanges = true;
        };

        btnadd2before.Click += delegate (object ss, RoutedEventArgs aa)
        {
          if (MessageBox.Show("Insert new Grid Column before " + (lbColNo.Content ?? "").ToString() + " ?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
          AddGridColumn(GridUnitType.Star, 1, "", true, SPGridColumnsAdd.Children.IndexOf(spadddefncol)); UpdateGridColumns();
          RalraDor CurrentDTOV = RalraDor.GetParentOfType<RalraDor>(this);
          if (CurrentDTOV != null)
            CurrentDTOV.HasChanges = true;
        };

        btnadd2after.Click += delegate (object ss, RoutedEventArgs aa)
        {
          if (MessageBox.Show("Insert new Grid Column after " + (lbColNo.Content ?? "").ToString() + " ?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
          AddGridColumn(GridUnitType.Star, 1, "", true, -1, SPGridColumnsAdd.Children.IndexOf(spadddefncol)); UpdateGridColumns();
          RalraDor CurrentDTOV = RalraDor.GetParentOfType<RalraDor>(this);
          if (CurrentDTOV != null)
            CurrentDTOV.HasChanges = true;
        };
        #endregion
      }
    }

    /// <summary>
    /// Rewrites the selected Grid's ColumnDefinitions from the editor panels, base entries first
    /// and added ones after. Definition i therefore always matches the i-th entry across both
    /// panels. Example: 3 base and 2 added entries yield definitions 0 to 2 with Tag null, and 3 to
    /// 4 tagged "added".
    /// </summary>
    private void UpdateGridColumns()
    {
      // Only a selected Grid has column definitions to edit.
      if (SelectedItem.Control == null) return;
      if (!(SelectedItem.Control is Grid)) return;

      System.Windows.Controls.Grid tGrid = (System.Windows.Controls.Grid)SelectedItem.Control;

      int i = 0;
      // The foreach casts every child to StackPanel, so the panel must hold only StackPanels.
      // SPGridColumnsButtons is skipped and gets no definition.
      foreach (StackPanel sp in SPGridColumns.Children)
      {
        if (sp != SPGridColumnsButtons)
        {
          // Existing definitions are reused in place, and only missing ones are created.
          if (tGrid.ColumnDefinitions.Count <= i)
          {
            tGrid.ColumnDefinitions.Add(new ColumnDefinition());
          }


          // 27 and Auto apply only when an entry has no value box or no combo. A null dValue
          // becomes 0.
          double tv = 27;
          System.Windows.GridUnitType tu = GridUnitType.Auto;

          foreach (UIElement ui in sp.Children)
          {
            if (ui is TextBoxWithValue tbwv)
              tv = tbwv.dValue ?? 0;
            else if (ui is ComboBox cb)
            {
              switch (cb.SelectedIndex)
              {
                case 2:
                  tu = GridUnitType.Star;
                  break;
                case 1:
                  tu = GridUnitType.Pixel;
                  break;
                default:
                  tu = GridUnitType.Auto;
                  break;
              }
            }
            else if (ui is Label l)
            {
              // Labels are renumbered to the definition index, so numbers stay consecutive after
              // inserts and deletes.
              l.Content = i.ToString();
            }
          }

          // For Auto, GridLength stores 0 whatever the box holds.
          tGrid.ColumnDefinitions[i].Width = new GridLength(tv, tu);
          // A null Tag marks a base definition. This clears the tag on a reused definition that
          // was tagged before, so LoadControlProperties puts it back in the base section.
          tGrid.ColumnDefinitions[i].Tag = null;

          i++;
        }
      }

      // для добавленных столбцов

      foreach (StackPanel sp in SPGridColumnsAdd.Children)
      {
        if (sp != SPGridColumnsAddButtons)
        {
          if (tGrid.ColumnDefinitions.Count <= i)
          {
            tGrid.ColumnDefinitions.Add(new ColumnDefinition { Tag = "added"});
          }


          double tv = 27;
          System.Windows.GridUnitType tu = GridUnitType.Auto;

          foreach (UIElement ui in sp.Children)
          {
            if (ui is TextBoxWithValue tbwv)
              tv = tbwv.dValue ?? 0;
            else if (ui is ComboBox cb)
            {
              switch (cb.SelectedIndex)
              {
                case 2:
                  tu = GridUnitType.Star;
                  break;
                case 1:
                  tu = GridUnitType.Pixel;
                  break;
                default:
                  tu = GridUnitType.Auto;
                  break;
              }
            }
            else if (ui is Label l)
            {
              l.Content = i.ToString();
            }
          }

          tGrid.ColumnDefinitions[i].Width = new GridLength(tv, tu);
          // LoadControlProperties reads this tag to put the entry back into SPGridColumnsAdd.
          tGrid.ColumnDefinitions[i].Tag = "added";

          i++;
        }
      }


      // Definitions beyond the editor entries are removed from the end, which is how a delete
      // shrinks the grid.
      while (i<tGrid.ColumnDefinitions.Count)
      {
        tGrid.ColumnDefinitions.RemoveAt(i);
      }
    }

    /// <summary>
    /// Row counterpart of UpdateGridColumns. Base entries are written first, then added ones tagged
    /// "added", and surplus definitions are removed from the end.
    /// </summary>
    private void UpdateGridRows()
    {
      if (SelectedItem.Control == null) return;
      if (!(SelectedItem.Control is Grid)) return;

      System.Windows.Controls.Grid tGrid = (System.Windows.Controls.Grid)SelectedItem.Control;

      int i = 0;
      foreach (StackPanel sp in SPGridRows.Children)
      {
        if (sp != SPGridRowsButtons)
        {
          if (tGrid.RowDefinitions.Count <= i)
          {
            tGrid.RowDefinitions.Add(new RowDefinition());
          }

          // Fallbacks for an entry without a value box or combo. A null dValue becomes 0.
          double tv = 27;
          System.Windows.GridUnitType tu = GridUnitType.Auto;

          foreach (UIElement ui in sp.Children)
          {
            if (ui is TextBoxWithValue tbwv)
              tv = tbwv.dValue ?? 0;
            else if (ui is ComboBox cb)
            {
              switch (cb.SelectedIndex)
              {
                case 2:
                  tu = GridUnitType.Star;
                  break;
                case 1:
                  tu = GridUnitType.Pixel;
                  break;
                default:
                  tu = GridUnitType.Auto;
                  break;
              }
            }
            else if (ui is Label l)
            {
              // Renumbers the label to the row's definition index, counting across both panels.
              l.Content = i.ToString();
            }
          }

          // Auto heights store 0 whatever the box holds.
          tGrid.RowDefinitions[i].Height = new GridLength(tv, tu);
          tGrid.RowDefinitions[i].Tag = null;

          i++;
        }
      }

      // для добавленных строк
      foreach (StackPanel sp in SPGridRowsAdd.Children)
      {
        if (sp != SPGridRowsAddButtons)
        {
          if (tGrid.RowDefinitions.Count <= i)
          {
            tGrid.RowDefinitions.Add(new RowDefinition {Tag="added" });
          }

          double tv = 27;
          System.Windows.GridUnitType tu = GridUnitType.Auto;

          foreach (UIElement ui in sp.Children)
          {
            if (ui is TextBoxWithValue tbwv)
              tv = tbwv.dValue ?? 0;
            else if (ui is ComboBox cb)
            {
              switch (cb.SelectedIndex)
              {
                case 2:
                  tu = GridUnitType.Star;
                  break;
                case 1:
                  tu = GridUnitType.Pixel;
                  break;
                default:
                  tu = GridUnitType.Auto;
                  break;
              }
            }
            else if (ui is Label l)
            {
              l.Content = i.ToString();
            }
          }

          tGrid.RowDefinitions[i].Height = new GridLength(tv, tu);
          tGrid.RowDefinitions[i].Tag = "added";

          i++;
        }
      }

      // Trims definitions left over after a deleted entry.
      while (i < tGrid.RowDefinitions.Count)
      {
        tGrid.RowDefinitions.RemoveAt(i);
      }
    }
  }
}
