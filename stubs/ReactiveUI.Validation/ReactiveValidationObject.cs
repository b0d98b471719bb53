// Stand-in for the ReactiveUI.Validation package, which the registry does not serve: a
// ReactiveObject with INotifyDataErrorInfo whose errors follow the rules its view model declares.
using System.Collections;
using System.ComponentModel;
using ReactiveUI;

namespace ReactiveUI.Validation.Helpers;

public abstract class ReactiveValidationObject : ReactiveObject, INotifyDataErrorInfo
{
    private readonly List<Rule> _rules = new();

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public bool HasErrors => _rules.Any(rule => !rule.IsValid);

    public IEnumerable GetErrors(string? propertyName)
        => _rules.Where(rule => !rule.IsValid && (string.IsNullOrEmpty(propertyName) || rule.PropertyName == propertyName))
            .Select(rule => rule.Message)
            .ToList();

    /// <summary>Adds a rule on <paramref name="propertyName"/> that follows <paramref name="validity"/>.</summary>
    internal IDisposable AddRule(string propertyName, IObservable<bool> validity, string message)
    {
        var rule = new Rule(propertyName, message);
        _rules.Add(rule);
        return validity.Subscribe(isValid =>
        {
            if (rule.IsValid == isValid) return;
            rule.IsValid = isValid;
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            this.RaisePropertyChanged(nameof(HasErrors));
        });
    }

    private sealed class Rule(string propertyName, string message)
    {
        public string PropertyName { get; } = propertyName;
        public string Message { get; } = message;
        public bool IsValid { get; set; } = true;
    }
}
