// Stand-in for the ReactiveUI.Validation package: the ValidationRule overloads view models call.
using System.Linq.Expressions;
using System.Reactive.Linq;
using ReactiveUI.Validation.Helpers;

namespace ReactiveUI.Validation.Extensions;

public static class ValidationRuleExtensions
{
    /// <summary>The property is valid while <paramref name="isValid"/> holds for its current value.</summary>
    public static IDisposable ValidationRule<TViewModel, TProperty>(this TViewModel viewModel,
        Expression<Func<TViewModel, TProperty>> property, Func<TProperty, bool> isValid, string message)
        where TViewModel : ReactiveValidationObject
        => viewModel.AddRule(NameOf(property), viewModel.WhenAnyValue(property).Select(isValid), message);

    /// <summary>The property is valid while <paramref name="validity"/> last said true.</summary>
    public static IDisposable ValidationRule<TViewModel, TProperty>(this TViewModel viewModel,
        Expression<Func<TViewModel, TProperty>> property, IObservable<bool> validity, string message)
        where TViewModel : ReactiveValidationObject
        => viewModel.AddRule(NameOf(property), validity, message);

    private static string NameOf<TViewModel, TProperty>(Expression<Func<TViewModel, TProperty>> property)
        => ((MemberExpression)property.Body).Member.Name;
}
