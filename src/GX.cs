
/// <summary>
/// The game's state behind Context.getGX(). In game mode 1 the stick cameras follow the model.
/// </summary>
public class GX
{
	public int gameMode = 0;

	public int getGameMode()
	{
		return gameMode;
	}
}
