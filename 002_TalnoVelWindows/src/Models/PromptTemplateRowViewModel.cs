/*
 * Wraps a prompt template as an editable list row. Name and Text write straight into the template,
 * raise their own change and DisplayName, and call the supplied save callback on every real
 * change. IsEditing and IsReading flip together as opposites.
 */
using System.Globalization;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Models;

public sealed class PromptTemplateRowViewModel : ViewModelBase
{
    private readonly Action _save;
    private bool _isEditing;
    public PromptTemplateRowViewModel(PromptTemplate template, Action save) { _save = save; Template = template; }
    public PromptTemplate Template { get; }
    public string Id => Template.Id;
    public string DisplayName => DisplayNameFor(Template);
    public static string DisplayNameFor(PromptTemplate value)
    {
        var name = value.Name.Trim();
        if (name.Length > 0) return name;
        var firstLine = value.Text.Trim().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "Untitled prompt";
        var boundaries = StringInfo.ParseCombiningCharacters(firstLine);
        // Without a name, uses the first non-empty line of the text, or Untitled prompt, cut to 42
        // text elements. ParseCombiningCharacters gives each element's start index, so slicing at
        // boundaries[42] never splits a combined character.
        return boundaries.Length <= 42 ? firstLine : firstLine[..boundaries[42]];
    }
    public string Name
    {
        get => Template.Name;
        set { if (Template.Name == value) return; Template.Name = value; RaisePropertyChanged(nameof(Name)); RaisePropertyChanged(nameof(DisplayName)); _save(); }
    }
    public string Text
    {
        get => Template.Text;
        set { if (Template.Text == value) return; Template.Text = value; RaisePropertyChanged(nameof(Text)); RaisePropertyChanged(nameof(DisplayName)); _save(); }
    }
    public bool IsEditing { get => _isEditing; set { if (SetProperty(ref _isEditing, value)) RaisePropertyChanged(nameof(IsReading)); } }
    public bool IsReading => !IsEditing;
}
