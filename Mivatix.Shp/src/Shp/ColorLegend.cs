/*
 * Maps distinct record values to display colors. A constructor collects the unique values, sorts
 * them largest first and, when there are more than seven, builds a computed gradient. GetColor
 * looks a value up by its position in that order. It uses a fixed red-to-green palette for two to
 * seven values and the gradient beyond that. It returns the default blue when the legend is empty,
 * holds one value or lacks the value.
 */
#region

using System;
using System.Collections.Generic;
using System.Drawing;

#endregion

namespace Mivatix.Shp {
  public class ColorLegend {
    /// <summary>
    /// Distinct values in descending order; stays null when the constructor got null or an empty
    /// list, which GetColor treats as no legend.
    /// </summary>
    public readonly List<object> Values;

    /// <summary>
    /// Only filled by GenerateGradient, and only when Values has more than seven entries.
    /// </summary>
    private Color[] Gradient;

    // Assign colors.
    private readonly Color defaultColor = Color.Blue;

    private readonly Color[] TwoColors = { Color.Red, Color.LimeGreen };

    private readonly Color[] ThreeColors = {
      Color.Red, Color.Orange, Color.LimeGreen
    };

    private readonly Color[] FourColors = {
      Color.Red, Color.Orange, Color.Yellow, Color.LimeGreen
    };

    private readonly Color[] FiveColors = {
      Color.Red, Color.Orange, Color.Yellow, Color.LawnGreen,
      Color.LimeGreen
    };

    private readonly Color[] SixColors = {
      Color.Red, Color.OrangeRed, Color.Orange, Color.Yellow,
      Color.LawnGreen, Color.LimeGreen
    };

    private readonly Color[] SevenColors = {
      Color.Red, Color.OrangeRed, Color.Orange, Color.Yellow,
      Color.GreenYellow, Color.LawnGreen, Color.LimeGreen
    };

    /// <summary>
    /// Keeps each distinct float once, with Contains comparing boxed floats by Equals; after Sort
    /// and Reverse index 0 holds the largest value, so it is the one colored red.
    /// </summary>
    public ColorLegend(IList<float> recordValues) {
      if (recordValues == null) return;
      if (recordValues.Count == 0) return;
      Values = new List<object> { recordValues[0] };
      for (int i = 1; i < recordValues.Count; i++) {
        if (!Values.Contains(recordValues[i])) {
          Values.Add(recordValues[i]);
        }
      }
      Values.Sort();
      Values.Reverse();
      GenerateGradient();
    }

    public ColorLegend(IList<object> recordValues) {
      if (recordValues == null) return;
      if (recordValues.Count == 0) return;
      Values = new List<object> { recordValues[0] };
      for (int i = 1; i < recordValues.Count; i++) {
        // Later elements that convert to zero are dropped, but the first element is kept whatever
        // its value; Convert.ToInt32 throws on input it cannot convert.
        if (!Values.Contains(recordValues[i]) &&
            Convert.ToInt32(recordValues[i]) != 0) {
          Values.Add(recordValues[i]);
        }
      }
      // Sort uses the default comparer, so the stored elements must be mutually comparable.
      Values.Sort();
      Values.Reverse();
      GenerateGradient();
    }

    /// <summary>
    /// Example with nine values: inc is 4 and both steps are 63, so entries 0 to 3 keep red at 255
    /// with green 0, 63, 126, 189, and entries 4 to 8 keep green at 255 with red 255, 192, 129, 66,
    /// 3, running red through yellow to green.
    /// </summary>
    private void GenerateGradient() {
      var valCount = Values.Count;
      if (valCount > 7) {
        // Count is odd.
        if (valCount % 2 != 0) {
          var inc = (valCount - 1) / 2; // Get halfway point.
          var redIncrement = 255 / inc; // Get increment.
          var greenIncrement = redIncrement;

          Gradient = new Color[valCount];
          // Increment values in the no transition gradient to maximum.
          for (var i = 0; i < inc; i++) {
            var redValue = Math.Min(255, i * redIncrement);
            Gradient[i] = Color.FromArgb(255, redValue, 0);
          }
          // Decrement values in the no transition gradient to minimum.
          for (var i = inc; i < valCount; i++) {
            var greenValue = Math.Max(0, 255 - (i - inc) * greenIncrement);
            Gradient[i] = Color.FromArgb(greenValue, 255, 0);
          }
        } else {
          // Example with eight values: inc is 3, the red step is 85 and the green step is 255 / 4
          // = 63, giving green 0, 85, 170 and then red 255, 192, 129, 66, 3.
          var inc = (valCount - 2) / 2; // Get halfway point without middle
          var redIncrement = 255 / inc; // Get increment.
          var greenIncrement = 255 / (valCount / 2);

          Gradient = new Color[valCount];
          // Increment values in the no transition gradient to maximum.
          for (var i = 0; i < inc; i++) {
            var redValue = Math.Min(255, i * redIncrement);
            Gradient[i] = Color.FromArgb(255, redValue, 0);
          }
          // Decrement values in the no transition gradient to minimum.
          for (var i = inc; i < valCount; i++) {
            var greenValue = Math.Max(0, 255 - (i - inc) * greenIncrement);
            Gradient[i] = Color.FromArgb(greenValue, 255, 0);
          }
        }
      }
    }

    public Color GetColor(object Value) {
      if (Values == null) return defaultColor;
      if (Values.Count == 1) return defaultColor;
      // IndexOf uses Equals, so the argument must have the same boxed type as the stored values; a
      // float 3 does not match an int 3.
      var index = Values.IndexOf(Value);
      if (index == -1) return defaultColor;
      switch (Values.Count) {
      case 2:
        return TwoColors[index];
      case 3:
        return ThreeColors[index];
      case 4:
        return FourColors[index];
      case 5:
        return FiveColors[index];
      case 6:
        return SixColors[index];
      case 7:
        return SevenColors[index];
      }
      return Gradient[index];
    }
  }
}
