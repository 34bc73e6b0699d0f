/*
 * Builds Sliders that share one parsed template. Create parses the template on its first call,
 * sets a fixed 0–100 range and adds its own mouse-wheel stepping.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace NestDock.Widgets.SystemInfo;

// A 0-100 slider with a thin track and a small round thumb. The template is
// parsed once and shared by every slider made here.
internal static class SlimSlider
{
    /// <summary>
    /// Empty until the first Create call; every later slider reuses this one instance.
    /// </summary>
    private static ControlTemplate? _template;

    /// <summary>
    /// The Track must be named PART_Track for Slider to find and drive it. The decrease button
    /// paints the accent fill to the left of the thumb, and the increase button is a transparent
    /// grid that still takes clicks. The 16-pixel thumb draws a 12-pixel dot at margin 2, which
    /// grows to 15 pixels while hovered or dragged.
    /// </summary>
    private const string Xaml = """
        <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="Slider">
          <Grid Height="22" Background="Transparent" SnapsToDevicePixels="True">
            <Border Height="4" CornerRadius="2" VerticalAlignment="Center" Background="{DynamicResource Track}" />
            <Track x:Name="PART_Track">
              <Track.DecreaseRepeatButton>
                <RepeatButton Command="Slider.DecreaseLarge" Focusable="False" IsTabStop="False">
                  <RepeatButton.Template>
                    <ControlTemplate TargetType="RepeatButton">
                      <Grid Background="Transparent">
                        <Border Height="4" CornerRadius="2" VerticalAlignment="Center" Background="{DynamicResource Accent}" />
                      </Grid>
                    </ControlTemplate>
                  </RepeatButton.Template>
                </RepeatButton>
              </Track.DecreaseRepeatButton>
              <Track.IncreaseRepeatButton>
                <RepeatButton Command="Slider.IncreaseLarge" Focusable="False" IsTabStop="False">
                  <RepeatButton.Template>
                    <ControlTemplate TargetType="RepeatButton">
                      <Grid Background="Transparent" />
                    </ControlTemplate>
                  </RepeatButton.Template>
                </RepeatButton>
              </Track.IncreaseRepeatButton>
              <Track.Thumb>
                <Thumb Focusable="False" Width="16" Height="16">
                  <Thumb.Template>
                    <ControlTemplate TargetType="Thumb">
                      <Grid Background="Transparent">
                        <Ellipse x:Name="Dot" Margin="2" Fill="{DynamicResource Text}" />
                      </Grid>
                      <ControlTemplate.Triggers>
                        <Trigger Property="IsMouseOver" Value="True">
                          <Setter TargetName="Dot" Property="Margin" Value="0.5" />
                        </Trigger>
                        <Trigger Property="IsDragging" Value="True">
                          <Setter TargetName="Dot" Property="Margin" Value="0.5" />
                        </Trigger>
                      </ControlTemplate.Triggers>
                    </ControlTemplate>
                  </Thumb.Template>
                </Thumb>
              </Track.Thumb>
            </Track>
          </Grid>
        </ControlTemplate>
        """;

    public static Slider Create(double value = 0)
    {
        // Later calls skip the parse because the template is already cached.
        _template ??= (ControlTemplate)XamlReader.Parse(Xaml);

        // With IsMoveToPointEnabled, a click on the track jumps the thumb to that point instead of
        // stepping by LargeChange.
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            SmallChange = 2,
            LargeChange = 10,
            IsMoveToPointEnabled = true,
            Focusable = false,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            Template = _template,
            Value = value,
        };

        // The mouse wheel over the slider nudges it and is not passed on.
        slider.PreviewMouseWheel += (_, e) =>
        {
            // Each wheel event moves the value by 4 whatever the size of Delta, so 98 plus one
            // notch up gives 100, clamped there.
            slider.Value = Math.Clamp(slider.Value + (e.Delta > 0 ? 4 : -4), 0, 100);
            e.Handled = true;
        };
        return slider;
    }
}
