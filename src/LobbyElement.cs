/*
 * Holds a lobby entry's screen position and its two display strings.
 */
namespace Asteroids
{

	public class LobbyElement
	{

		public float x;
		public float y;
		public string selectionText ="";
		public string optionText = "";
	}
}
