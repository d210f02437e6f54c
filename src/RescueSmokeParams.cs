/*
 * Declares two plume settings a player can change for each save: the plume height in metres and
 * the greatest wind lean in degrees. They sit in their own section of the difficulty settings for
 * every game mode. GameParameters keeps one instance per game, so a value written through
 * CustomParams, as Program does, is the one Current later returns.
 */
namespace RescueSmoke
{
    /// <summary>
    /// Difficulty settings node; SmokeVolume re-reads it twice a second.
    /// </summary>
    public class RescueSmokeParams : GameParameters.CustomParameterNode
    {
        /// <summary>
        /// The slider bounds hold only in the settings screen; a value assigned in code, such as
        /// Program's 40, is not clamped here.
        /// </summary>
        [GameParameters.CustomFloatParameterUI("Plume height (m)", minValue = 10f, maxValue = 60f)]
        public float height = 30f;

        [GameParameters.CustomFloatParameterUI("Max wind lean (deg)", minValue = 0f, maxValue = 90f)]
        public float windLeanDeg = 45f;

        public override string Title
        {
            get { return "Rescue Smoke"; }
        }

        public override GameParameters.GameMode GameMode
        {
            get { return GameParameters.GameMode.ANY; }
        }

        public override string Section
        {
            get { return "RescueSmoke"; }
        }

        public override string DisplaySection
        {
            get { return "Rescue Smoke"; }
        }

        public override int SectionOrder
        {
            get { return 1; }
        }

        public override bool HasPresets
        {
            get { return false; }
        }

        /// <summary>
        /// The current game's node; null without a game.
        /// </summary>
        public static RescueSmokeParams Current
        {
            get
            {
                Game game = HighLogic.CurrentGame;
                return game != null ? game.Parameters.CustomParams<RescueSmokeParams>() : null;
            }
        }
    }
}
