using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace CALTANOR.RelayProxy.Shared.Attributes;

/// <summary>
///     Attribute to validate that a <see cref="TimeSpan" /> is within a specified range.
/// </summary>
/// <param name="min"><see cref="TimeSpan" /> minimum value formatted as "c" (https://learn.microsoft.com/en-us/dotnet/standard/base-types/standard-timespan-format-strings#the-constant-c-format-specifier)</param>
/// <param name="max"><see cref="TimeSpan" /> maximum value formatted as "c" (https://learn.microsoft.com/en-us/dotnet/standard/base-types/standard-timespan-format-strings#the-constant-c-format-specifier)</param>
[AttributeUsage(AttributeTargets.Property)]
public class TimeSpanRangeAttribute(string min, string max) : ValidationAttribute
{
    /// <inheritdoc />
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        // Bounds are parsed with a fixed culture so the "c" strings given to the attribute read
        // the same on every host, regardless of the current culture.
        var cultureInfo = new CultureInfo("de-CH");
        // Anything that is not a TimeSpan, including null, fails validation.
        if (value is not TimeSpan timeSpan)
            return new ValidationResult("The value must be a TimeSpan.");

        // Bounds are inclusive. A value equal to min or max passes. A malformed bound string
        // throws on parse here instead of producing a validation result.
        if (timeSpan < TimeSpan.Parse(min, cultureInfo))
            return new ValidationResult($"The value must be greater than or equal to {min}.");
        if (timeSpan > TimeSpan.Parse(max, cultureInfo))
            return new ValidationResult($"The value must be less than or equal to {max}.");

        return ValidationResult.Success;
    }
}
