/*
 * Shared colors used to style agent forms.
 */
using System.Drawing;

namespace OutlookAgent
{
  public struct QColor
  {
    public static Color ReserveBlueColor = Color.FromArgb(1, 106, 156);
    public static Color QuestOrangeColor = Color.FromArgb(251, 79, 20);
  }
}
