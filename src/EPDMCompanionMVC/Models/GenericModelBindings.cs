using System.Web.Mvc;

namespace EPDMCompanionMVC.Models
{
    /// <summary>
    /// Extension methods for ModelBindingContext.ValueProvider
    /// </summary>
    public static class ModelBindingContextExtensions
    {
        /// <summary>
        /// Gets the indicated value from the value provider, optionally performing request validation.
        /// </summary>
        /// <remarks>
        /// Call the other overload of this method if you know beforehand whether to perform request
        /// validation. It is more efficient because it avoid re-inspecting the inner value provider
        /// to determine whether it supports unvalidated values.
        /// </remarks>
        /// <param name="bindingContext">The model binding context</param>
        /// <param name="performRequestValidation">If true, validate; otherwise, don't.</param>
        /// <returns>A <see cref="ValueProviderResult"/> for the key.</returns>
        public static ValueProviderResult GetValueFromValueProvider(
            this ModelBindingContext bindingContext,
            bool performRequestValidation
        )
        {
            // need to replicate a bit of ModelBindingContext.GetValueProvider() here because MVC
            // versions before 4.0 do not have that method; cast to the internal interface is required
            // to signal that we don't want to validate unvalidated input
            var unvalidatedValueProvider =
                bindingContext.ValueProvider as IUnvalidatedValueProvider;

            // Providers that do not support unvalidated reads always validate, whatever
            // performRequestValidation says.
            return (unvalidatedValueProvider == null)
                ? bindingContext.ValueProvider.GetValue(bindingContext.ModelName)
                : unvalidatedValueProvider.GetValue(
                    bindingContext.ModelName, skipValidation: !performRequestValidation);
        }

        /// <summary>
        /// Gets the indicated value from the value provider, optionally performing request validation.
        /// </summary>
        /// <remarks>
        /// Call the other overload of this method if you know beforehand whether to perform request
        /// validation. It is more efficient because it avoid re-inspecting the inner value provider
        /// to determine whether it supports unvalidated values.
        /// </remarks>
        /// <param name="bindingContext">The model binding context</param>
        /// <param name="value">The name of the value to get</param>
        /// <param name="performRequestValidation">If true, validate; otherwise, don't.</param>
        /// <returns>A <see cref="ValueProviderResult"/> for the key.</returns>
        public static ValueProviderResult GetValueFromValueProvider(
            this ModelBindingContext bindingContext,
            string value,
            bool performRequestValidation
        )
        {
            // need to replicate a bit of ModelBindingContext.GetValueProvider() here because MVC
            // versions before 4.0 do not have that method; cast to the internal interface is required
            // to signal that we don't want to validate unvalidated input
            var unvalidatedValueProvider =
                bindingContext.ValueProvider as IUnvalidatedValueProvider;

            return (unvalidatedValueProvider == null)
                ? bindingContext.ValueProvider.GetValue(value)
                : unvalidatedValueProvider.GetValue(value, skipValidation: !performRequestValidation);
        }
    }
}

namespace EPDMCompanionMVC.Models
{
    /// <summary>
    /// Binds a wrapper around the binding context rather than a model, so the action reads each
    /// value on demand with its own validation choice.
    /// </summary>
    public class GenericModelBinder : IModelBinder
    {
        public class GenericValueProvider
        {
            public ModelBindingContext context { get; set; }
            public GenericValueProvider(ModelBindingContext bindingContext)
            {
                context = bindingContext;
            }

            /// <summary>
            /// Returns the value and attempted value when the specified property is retrieved from value provider
            /// </summary>
            /// <param name="key"></param>
            /// <returns>The value provider result for the key</returns>
            public ValueProviderResult getValue(string key, bool performRequestValidation = true)
            {
                // Validation stays on unless the caller explicitly passes false.
                return context.GetValueFromValueProvider(key, performRequestValidation);
            }
        }
        /// <summary>
        /// Binds the model to a value by using the specified controller context and binding context.
        /// </summary>
        /// <param name="controllerContext">The controller context.</param>
        /// <param name="bindingContext">The binding context.</param>
        /// <returns>
        /// The bound value.
        /// </returns>
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            return new GenericValueProvider(bindingContext);
        }

    }
}
