/*
 * Describes one game on offer by its type key, name and description.
 */
namespace Casino.Shared.Contracts;

public sealed class GameInfo
{
	public string Type { get; set; } = ""; // "blackjack"
	public string Name { get; set; } = "";
	public string Description { get; set; } = "";
}
