namespace __OptionValidationStaticInstances
{
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.ComponentModel.DataAnnotations;
    using global::Microsoft.Extensions.Options;

    [GeneratedCode("Microsoft.Extensions.Options.SourceGeneration", "10.0.14.7603")]
    internal static class OptionValidationStaticInstances
    {
        internal static readonly global::CALTANOR.RelayProxy.Shared.Attributes.TimeSpanRangeAttribute A2 = new global::CALTANOR.RelayProxy.Shared.Attributes.TimeSpanRangeAttribute("00:00:30", "00:05:00");
        internal static readonly global::CALTANOR.RelayProxy.Shared.Attributes.TimeSpanRangeAttribute A3 = new global::CALTANOR.RelayProxy.Shared.Attributes.TimeSpanRangeAttribute("00:01:00", "03:00:00");
        internal static readonly global::CALTANOR.RelayProxy.Shared.Attributes.TimeSpanRangeAttribute A4 = new global::CALTANOR.RelayProxy.Shared.Attributes.TimeSpanRangeAttribute("00:01:00", "00:10:00");
        internal static readonly RequiredAttribute A1 = new RequiredAttribute();
    }
}
