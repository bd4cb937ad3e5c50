using System;

namespace CALTANOR.RelayProxy.Shared.Extensions;

public static class VersionExtensions
{
	public static bool IsGreaterThanOrEqual(this Version version, Version other)
	{
		if (version.Major > other.Major)
		{
			return true;
		}

		if (version.Major < other.Major)
		{
			return false;
		}

		if (version.Minor > other.Minor)
		{
			return true;
		}

		if (version.Minor < other.Minor)
		{
			return false;
		}

		if (version.Build > other.Build)
		{
			return true;
		}

		if (version.Build < other.Build)
		{
			return false;
		}

		return true;
	}
}
