/*
 * Lets a list column be pinned to zero width. The inherited Width property gets a coercion step
 * that returns zero whenever FixedWidth is exactly zero and otherwise keeps the assigned width.
 * Each change to FixedWidth re-runs that coercion.
 */
namespace TitloviTest
{
   using System.Windows;
   using System.Windows.Controls;
/// <summary>
/// A GridViewColumn extension that supports a FixedWidth.
/// When FixedWidth is zero, the width of the column is coerced to zero.
/// </summary>
  public class FixedWidthColumn : GridViewColumn{
	public static readonly DependencyProperty FixedWidthProperty;
   static FixedWidthColumn()
   {
      FixedWidthProperty = DependencyProperty.Register("FixedWidth",
                   typeof(double),
                    typeof(FixedWidthColumn),
                     new FrameworkPropertyMetadata(double.NaN,
                              new PropertyChangedCallback(OnFixedWidthChanged)));

      WidthProperty.OverrideMetadata(typeof(FixedWidthColumn), new FrameworkPropertyMetadata(null,
                                               new CoerceValueCallback(OnCoerceWidth)));
   }

   private static object OnCoerceWidth(DependencyObject o, object baseValue)
   {
      var c = o as FixedWidthColumn;
      // The comparison is exact, so the default NaN or a value such as 50 falls through, and
      // FixedWidth 50 does not force Width to 50.
      if (c != null && c.FixedWidth == 0)
         return c.FixedWidth;
      return baseValue;
   }

   public double FixedWidth
   {
      get{ return (double)GetValue(FixedWidthProperty); }
      set{ SetValue(FixedWidthProperty, value); }
   }

   private static void OnFixedWidthChanged(DependencyObject o,
                         DependencyPropertyChangedEventArgs e)
   {
      var column = o as FixedWidthColumn;
      // Coercion runs only when Width is re-evaluated, so without this call setting FixedWidth to
      // zero would not shrink the column until Width itself next changed.
      if (column != null)
         column.CoerceValue(WidthProperty);
   }
  }
}
