using System.ComponentModel.DataAnnotations;

namespace Dalvitec.OPC.SystemTray.ComponentModel.DataAttributes;

/// <summary>
/// Requires a value only while the named bool property of the same object is true.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class RequiredIfAttribute : RequiredAttribute
{
    public RequiredIfAttribute(string propertyName)
    {
        PropertyName = propertyName;
    }

    public string PropertyName { get; }

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        var condition = validationContext.ObjectType.GetProperty(PropertyName)?.GetValue(validationContext.ObjectInstance);
        return condition is true ? base.IsValid(value, validationContext) : ValidationResult.Success;
    }
}
