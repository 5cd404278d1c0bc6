/*
 * Owner-drawn list box that paints each item's text on the left and a matching area string on the
 * right of the same row, shading the selected row. SelectedArea is set while a selected row is
 * painted, and AreaItems needs at least as many entries as Items.
 */
using System.Windows.Forms;
using System.Drawing;

namespace client_qrmaster
{
  public class ListBoxEx : ListBox
  {
    /// <summary>
    /// Parallel to Items: entry i is drawn beside item i.
    /// </summary>
    private string[] _area_items;
    private string _selected_area;

    public string[] AreaItems
    {
      set
      {
        this._area_items = value;
      }
    }

    public string SelectedArea
    {
      get
      {
        return this._selected_area;
      }
    }

    public ListBoxEx()
    {
      this.DrawMode = DrawMode.OwnerDrawFixed;
      this.ItemHeight = 30;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
      // Index is -1 when there is no item to draw, such as in an empty list.
      if (e.Index < 0)
      {
        return;
      }
      if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
      {
        // This runs only during painting, so SelectedArea changes when the selected row is
        // redrawn.
        this._selected_area = this._area_items[e.Index];
      }
      Graphics g = e.Graphics;

      if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
      {
        using (Brush back = new SolidBrush(Color.FromArgb(219, 237, 243))) g.FillRectangle(back, e.Bounds);
      }
      else
      {
        g.FillRectangle(Brushes.White, e.Bounds);
      }
      using var stringFormat_item = new StringFormat();

      stringFormat_item.LineAlignment = StringAlignment.Center;

      using var stringFormat_area = new StringFormat();

      stringFormat_area.LineAlignment = StringAlignment.Center;
      // The area text is aligned to the right edge of the same bounds the item text uses.
      stringFormat_area.Alignment = StringAlignment.Far;
      using var font = new Font("微软雅黑", 9F);
      using var brush = new SolidBrush(Color.FromArgb(102, 102, 102));
      g.DrawString(this.Items[e.Index].ToString(), font
          , brush
          , e.Bounds, stringFormat_item);
      g.DrawString(this._area_items[e.Index], font
        , brush
        , e.Bounds, stringFormat_area);
    }
  }
}
