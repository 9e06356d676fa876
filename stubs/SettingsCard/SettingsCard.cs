// Stand-in for CommunityToolkit.WinUI.Controls.SettingsCard (package CommunityToolkit.WinUI.Controls.SettingsControls),
// which the NuGet feed here does not serve. It offers only what the pages use: Header, Description, IsClickEnabled,
// Command (from ButtonBase) and content, shown as a card with the header and description on the left and the content
// on the right. The card itself raises Click/Command only when IsClickEnabled is set.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;

namespace CommunityToolkit.WinUI.Controls;

public partial class SettingsCard : ButtonBase
{
    /// <summary>
    /// Parses the control template once into a static cache shared by every card. It binds Header,
    /// Description and Content into a two-column grid and keeps IsTabStop equal to IsClickEnabled.
    /// Unlike the toolkit's card, this template has no header icon, no action icon and no visual
    /// states, so pointer-over and pressed look the same as rest.
    /// </summary>
    private const string TemplateXaml = """
        <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                         xmlns:controls="using:CommunityToolkit.WinUI.Controls"
                         TargetType="controls:SettingsCard">
            <Grid Padding="16,12" MinHeight="64" ColumnSpacing="16" CornerRadius="4" BorderThickness="1"
                  Background="{ThemeResource CardBackgroundFillColorDefaultBrush}"
                  BorderBrush="{ThemeResource CardStrokeColorDefaultBrush}">
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width="*" />
                    <ColumnDefinition Width="Auto" />
                </Grid.ColumnDefinitions>
                <StackPanel VerticalAlignment="Center">
                    <ContentPresenter Content="{TemplateBinding Header}" TextWrapping="Wrap" />
                    <ContentPresenter Content="{TemplateBinding Description}" TextWrapping="Wrap"
                                      Foreground="{ThemeResource TextFillColorSecondaryBrush}" />
                </StackPanel>
                <ContentPresenter Grid.Column="1" VerticalAlignment="Center"
                                  Content="{TemplateBinding Content}"
                                  ContentTemplate="{TemplateBinding ContentTemplate}" />
            </Grid>
        </ControlTemplate>
        """;

    private static ControlTemplate? s_template;

    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object), typeof(SettingsCard), new PropertyMetadata(null));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(object), typeof(SettingsCard), new PropertyMetadata(null));

    public static readonly DependencyProperty IsClickEnabledProperty =
        DependencyProperty.Register(nameof(IsClickEnabled), typeof(bool), typeof(SettingsCard),
            new PropertyMetadata(false, (d, _) => ((SettingsCard)d).IsTabStop = ((SettingsCard)d).IsClickEnabled));

    public SettingsCard()
    {
        Template = s_template ??= (ControlTemplate)XamlReader.Load(TemplateXaml);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        IsTabStop = false;
    }

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public object? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public bool IsClickEnabled
    {
        get => (bool)GetValue(IsClickEnabledProperty);
        set => SetValue(IsClickEnabledProperty, value);
    }

    // A card that is not clickable lets pointer input pass to its content only.
    protected override void OnPointerPressed(PointerRoutedEventArgs e)
    {
        if (IsClickEnabled)
        {
            base.OnPointerPressed(e);
        }
    }

    protected override void OnPointerReleased(PointerRoutedEventArgs e)
    {
        if (IsClickEnabled)
        {
            base.OnPointerReleased(e);
        }
    }
}
