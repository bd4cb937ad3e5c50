/*
 * Creates and checks tokens. CreateToken draws each segment from a cryptographic random source and
 * appends a checksum over the joined segments. CheckTokenFormat splits on hyphens, checks the
 * component count and prefix, then recomputes the same checksum and compares it. Passing the check
 * shows only that a token is well formed and self-consistent, not that it was ever issued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CALTANOR.RelayProxy.Shared.Extensions;

/// <summary>
/// Token layout is CALTANOR-seg-...-seg-checksum. Each segment is 6 characters, and the checksum is
/// the first 6 uppercase hex characters of SHA256 over the joined segments.
/// </summary>
public static class OneTimeToken
{
	const string TOKEN_PREFIX = "CALTANOR";
	const int ONE_TIME_TOKEN_SEGMENT_CHAR_COUNT = 6;
	const string TOKEN_CHARACTERS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789abcdefghijklmnopqrstuvwxyz";

	/// <summary>
	/// At least one segment is needed. With 2 segments the result looks like
	/// CALTANOR-xxxxxx-xxxxxx-HHHHHH, which is 8 + 2×7 + 7 = 29 characters.
	/// </summary>
	public static string CreateToken(int segmentsCount)
	{
		if (segmentsCount < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(segmentsCount), "Segment count must be at least 1");
		}

		var segments = new List<string>();

		using var generator = RandomNumberGenerator.Create();

		for (var i = 0; i < segmentsCount; i++)
		{
			segments.Add(GenerateSegment(ONE_TIME_TOKEN_SEGMENT_CHAR_COUNT, generator));
		}

		var checksum = GenerateChecksum(string.Join("", segments), ONE_TIME_TOKEN_SEGMENT_CHAR_COUNT);
		return $"{TOKEN_PREFIX}-{string.Join("-", segments)}-{checksum}";
	}

	private static string GenerateSegment(int length, RandomNumberGenerator generator)
	{
		var segment = new char[length];
		var data = new byte[length];

		generator.GetBytes(data);

		for (var i = 0; i < length; i++)
		{
			// Each random byte is reduced modulo the 62-character alphabet length, so byte 200
			// maps to index 200 % 62 = 14, the letter 'O'.
			segment[i] = TOKEN_CHARACTERS[data[i] % TOKEN_CHARACTERS.Length];
		}

		return new string(segment);
	}

	private static string GenerateChecksum(string input, int length)
	{
		using var sha256 = SHA256.Create();
		var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
		// BitConverter yields uppercase hex pairs joined by hyphens. Removing the hyphens and
		// keeping the first 6 characters takes the first 3 hash bytes.
		return BitConverter.ToString(hash).Replace("-", "").Substring(0, length);
	}

	public static string[] CheckTokenFormat(string token)
	{
		var parseErrors = new List<string>();

		var components = token.Split('-');
		// Split always yields at least one element, so components[0] below is valid even when this
		// check fails, and both errors are reported together.
		if (components.Length < 3)
		{
			parseErrors.Add("Token does not contain enough segments");
		}

		// Prefix match only, so "CALTANORX" also passes.
		if (!components[0].StartsWith(TOKEN_PREFIX))
		{
			parseErrors.Add("Token does not start with CALTANOR");
		}

		if (parseErrors.Count > 0)
		{
			return parseErrors.ToArray();
		}

		// Everything between the first and last component counts as a segment, with no check on
		// segment length or count.
		var segments = components.Skip(1).SkipLast(1);
		var recalculatedChecksum = GenerateChecksum(string.Join("", segments), ONE_TIME_TOKEN_SEGMENT_CHAR_COUNT);
		var embeddedChecksum = components[components.Length - 1];

		// Both checksums are uppercased, so case is ignored, and the comparison takes time
		// independent of where the bytes differ. Checksums of unequal length simply compare false.
		if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(embeddedChecksum.ToUpperInvariant()), Encoding.UTF8.GetBytes(recalculatedChecksum.ToUpperInvariant())))
		{
			parseErrors.Add("Checksum does not match");
		}

		return parseErrors.ToArray();
	}
}
