/*
 * Extends INotifyDataErrorInfo with an explicit Validate call, a Validated event, and validation
 * added per property name.
 */
namespace NORSAVAN.Presentation.ViewModels.Validation;

using System;
using System.ComponentModel;

public interface IValidationSupportableViewModel : INotifyDataErrorInfo
{
    event EventHandler<ValidationEventArgs>? Validated;

    void Validate();

    PropertyValidation AddValidationFor(string propertyName);
}
