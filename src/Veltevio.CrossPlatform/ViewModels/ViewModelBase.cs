using CommunityToolkit.Mvvm.ComponentModel;

namespace Veltevio.CrossPlatform.ViewModels;

/// <summary>Common bindable base for the mobile viewer's view models.</summary>
public abstract class ViewModelBase : ObservableObject { }
