/*
 * Configuration naming the dataset and the four tables that receive each export result's rows.
 * Every property carries the same three validation attributes. When these attributes are
 * validated, a value that is null, empty or off-pattern is rejected.
 */
using System.ComponentModel.DataAnnotations;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport;

/// <inheritdoc />
public record Options
{
	/// <summary>
	/// Required catches null, which the regular expression attribute lets through, and also rejects
	/// a whitespace-only string even though the pattern allows whitespace. The pattern accepts 1 to
	/// 1024 characters from Unicode letters, numbers, dash punctuation, underscore and whitespace.
	/// For example, "receipt_results-1" matches, while "a.b" fails on the dot.
	/// </summary>
	[Required]
	[MinLength(1)]
	[RegularExpression(
		@"^[\p{L}\p{N}\p{Pd}_\s]{1,1024}$",
		ErrorMessage =
			"Value can contain only letters, marks, decimal digits, underscores and whitespaces [Dataset]")]
	public string? Dataset { get; set; }

	/// <summary>
	/// Table for <see cref="DocumentResult.Row"/>
	/// </summary>
	[Required]
	[MinLength(1)]
	[RegularExpression(
		@"^[\p{L}\p{N}\p{Pd}_\s]{1,1024}$",
		ErrorMessage =
			"Value can contain only letters, marks, decimal digits, underscores and whitespaces [DocumentProcessingResults]")]
	public string? DocumentProcessingResults { get; set; }

	/// <summary>
	/// Table for <see cref="DocumentItemsResult.Rows"/>
	/// </summary>
	[Required]
	[MinLength(1)]
	[RegularExpression(
		@"^[\p{L}\p{N}\p{Pd}_\s]{1,1024}$",
		ErrorMessage =
			"Value can contain only letters, marks, decimal digits, underscores and whitespaces [DocumentProcessingResultItems]")]
	public string? DocumentProcessingResultItems { get; set; }

	/// <summary>
	/// Table for <see cref="ProcessingResultPromo.Rows"/>
	/// </summary>
	[Required]
	[MinLength(1)]
	[RegularExpression(
		@"^[\p{L}\p{N}\p{Pd}_\s]{1,1024}$",
		ErrorMessage =
			"Value can contain only letters, marks, decimal digits, underscores and whitespaces [ProcessingResultPromo]")]
	public string? ProcessingResultPromo { get; set; }

	/// <summary>
	/// Table for <see cref="ProcessingResultDiscardedCampaigns.Rows"/>
	/// </summary>
	[Required]
	[MinLength(1)]
	[RegularExpression(
		@"^[\p{L}\p{N}\p{Pd}_\s]{1,1024}$",
		ErrorMessage =
			"Value can contain only letters, marks, decimal digits, underscores and whitespaces [ProcessingResultDiscardedCampaigns]")]
	public string? ProcessingResultDiscardedCampaigns { get; set; }
}
