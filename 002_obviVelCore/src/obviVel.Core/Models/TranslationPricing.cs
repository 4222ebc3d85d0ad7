/*
 * Holds three translation unit prices: per reference image, per geometry image, per 100
 * characters.
 */
namespace obviVel.Core.Models;

public sealed record TranslationPricing(
	decimal ReferenceImageCredits,
	decimal GeometryControlCredits,
	decimal Prompt100CharsCredits);
