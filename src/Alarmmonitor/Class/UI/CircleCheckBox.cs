/*
 * Replaces the check box template with a horizontal panel that holds a 16-pixel ellipse and the
 * content. The ellipse is filled from InactiveColor, and a trigger on IsChecked switches it to
 * ActiveColor. Both fills are bound to the control's own dependency properties, so changing a
 * colour updates the lamp at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Alarmmonitor.Class.UI
{
    /// <summary>A check box drawn as a round lamp: ActiveColor when checked, InactiveColor otherwise.</summary>
    public class CircleCheckBox : CheckBox
    {
        public static readonly DependencyProperty ActiveColorProperty = DependencyProperty.Register(
            nameof(ActiveColor), typeof(Brush), typeof(CircleCheckBox), new PropertyMetadata(Brushes.Red));

        public static readonly DependencyProperty InactiveColorProperty = DependencyProperty.Register(
            nameof(InactiveColor), typeof(Brush), typeof(CircleCheckBox), new PropertyMetadata(Brushes.LightGray));

        public Brush ActiveColor
        {
            get => (Brush)GetValue(ActiveColorProperty);
            set => SetValue(ActiveColorProperty, value);
        }

        public Brush InactiveColor
        {
            get => (Brush)GetValue(InactiveColorProperty);
            set => SetValue(InactiveColorProperty, value);
        }

        public CircleCheckBox()
        {
            // The ellipse is named "dot" so that the trigger setter below can target it by name
            // inside the template.
            var dot = new FrameworkElementFactory(typeof(Ellipse), "dot");
            dot.SetValue(WidthProperty, 16.0);
            dot.SetValue(HeightProperty, 16.0);
            dot.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
            dot.SetBinding(Shape.FillProperty, new Binding(nameof(InactiveColor)) { RelativeSource = RelativeSource.TemplatedParent });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            // A transparent background, unlike a null one, makes the whole panel hit-testable, so
            // clicks in the gap between lamp and text also toggle the box.
            panel.SetValue(BackgroundProperty, Brushes.Transparent);
            panel.AppendChild(dot);
            panel.AppendChild(content);

            var template = new ControlTemplate(typeof(CircleCheckBox)) { VisualTree = panel };
            // Only true triggers the active colour; false and the indeterminate null both show
            // InactiveColor.
            var checkedTrigger = new System.Windows.Trigger { Property = IsCheckedProperty, Value = true };
            checkedTrigger.Setters.Add(new Setter(Shape.FillProperty, new Binding(nameof(ActiveColor)) { RelativeSource = RelativeSource.TemplatedParent }, "dot"));
            template.Triggers.Add(checkedTrigger);
            // Because it is assigned in the constructor, the template is a local value and takes
            // precedence over a Template setter in a style.
            Template = template;
        }
    }
}
