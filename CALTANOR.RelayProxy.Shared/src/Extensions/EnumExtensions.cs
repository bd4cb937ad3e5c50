/*
 * Reads the DisplayAttribute on an enum value's member, or null if the member has none. A value
 * without a single named member throws IndexOutOfRangeException.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace CALTANOR.RelayProxy.Shared.Extensions;

public static class EnumExtensions
{
	public static DisplayAttribute GetDisplayAttribute(this Enum enumValue)
	{
		return enumValue.GetType().GetMember(enumValue.ToString())[0].GetCustomAttribute<DisplayAttribute>();
	}
}
