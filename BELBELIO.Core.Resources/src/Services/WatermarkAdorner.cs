/*
 * Draws watermark content over a control at 70 percent opacity, offset by the control's margin and
 * padding, as the adorner's single visual child. It ignores hit tests, so input still reaches the
 * control. It binds its own Visibility to the control's IsVisible, so it hides together with the
 * control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace BELBELIO.Core.Resources.Services;

internal class WatermarkAdorner : Adorner
{
    private readonly ContentPresenter contentPresenter;

    public WatermarkAdorner(UIElement adornedElement, object watermark)
        : base(adornedElement)
    {
        IsHitTestVisible = false;

        // Reading Control casts AdornedElement, so building this for a UIElement that is not a
        // Control throws InvalidCastException here.
        contentPresenter = new ContentPresenter()
        {
            Content = watermark,
            Opacity = 0.7,
            Margin = new(
                Control.Margin.Left + Control.Padding.Left,
                Control.Margin.Top + Control.Padding.Top,
                0, 0)
        };

        // ComboBox derives from ItemsControl, so it is excluded by name and keeps the top-left
        // placement offset by margin and padding.
        if (Control is ItemsControl && Control is not ComboBox)
        {
            contentPresenter.VerticalAlignment = VerticalAlignment.Center;
            contentPresenter.HorizontalAlignment = HorizontalAlignment.Center;
        }

        var binding = new Binding("IsVisible")
        {
            Source = adornedElement,
            Converter = new BooleanToVisibilityConverter()
        };

        SetBinding(VisibilityProperty, binding);
    }

    protected override int VisualChildrenCount => 1;
    private Control Control => (Control)AdornedElement;

    protected override Visual GetVisualChild(int index) => contentPresenter;

    protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
    {
        contentPresenter.Measure(Control.RenderSize);
        return Control.RenderSize;
    }

    protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
    {
        contentPresenter.Arrange(new(finalSize));
        return finalSize;
    }
}
