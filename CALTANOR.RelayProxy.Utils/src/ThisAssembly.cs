using System.CodeDom.Compiler;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// A set of constants describing details from the assembly build.
/// </summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    /// <summary>
    /// The value of the MSBuild Configuration property.
    /// </summary>
    internal const string AssemblyConfiguration = @"Release";

    /// <summary>
    /// The revision number portion of the AssemblyFileVersionAttribute.
    /// </summary>
    internal const string AssemblyFileVersion = @"1.5.2.0";

    /// <summary>
    /// The version as used in NuGet packages.
    /// </summary>
    internal const string AssemblyInformationalVersion = @"1.5.2+3407231861";

    /// <summary>
    /// The simple name of the project.
    /// </summary>
    internal const string AssemblyName = @"CALTANOR.RelayProxy.Utils";

    /// <summary>
    /// The assembly title as given to the AssemblyTitleAttribute.
    /// </summary>
    internal const string AssemblyTitle = @"CALTANOR.RelayProxy.Utils";

    /// <summary>
    /// The version as given to the AssemblyVersionAttribute.
    /// </summary>
    internal const string AssemblyVersion = @"1.5.0.0";

    /// <summary>
    /// The Git commit ID.
    /// </summary>
    internal const string GitCommitId = @"340723186177c1b4fd25ea926189c98de0698979";

    /// <summary>
    /// A value indicating whether this release is a pre-release.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// A value indicating whether this release is publicly released.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// The namespace produced by the project's root namespace and relative path from the project directory.
    /// </summary>
    internal const string RootNamespace = @"CALTANOR.RelayProxy.Utils";

    /// <summary>
    /// The authored date of the most recent Git commit.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639083008370000000L, global::System.DateTimeKind.Utc);

    /// <summary>
    /// The committed date of the most recent Git commit.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639083008370000000L, global::System.DateTimeKind.Utc);
}
