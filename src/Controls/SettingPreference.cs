/*
 * Content control for a settings entry that adds a Title and a Detail string as dependency
 * properties, so templates and bindings can use them next to the content.
 */
using System.Windows;
using System.Windows.Controls;
namespace CyleNor.Controls
{
  public class SettingPreference : ContentControl
  {
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
      name: nameof(Title),
      propertyType: typeof(string),
      ownerType: typeof(SettingPreference),
      typeMetadata: new PropertyMetadata(defaultValue: ""));

    /// <summary>
    /// Detail defaults to null, whereas Title defaults to an empty string.
    /// </summary>
    public static readonly DependencyProperty DetailProperty = DependencyProperty.Register(
      name: nameof(Detail),
      propertyType: typeof(string),
      ownerType: typeof(SettingPreference),
      typeMetadata: new PropertyMetadata(defaultValue: null));

    public string Title
    {
      // The CLR wrappers only forward to GetValue and SetValue, so bindings that bypass them still
      // behave the same.
      get => (string)GetValue(TitleProperty);
      set => SetValue(TitleProperty, value);
    }

    public string Detail
    {
      get => (string)GetValue(DetailProperty);
      set => SetValue(DetailProperty, value);
    }
  }
}
