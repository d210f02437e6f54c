// Stand-in for the game's save and difficulty settings (Assembly-CSharp.dll): HighLogic.CurrentGame,
// Game.Parameters and GameParameters with its custom parameter nodes, one instance of each kind a game.
using System;
using System.Collections.Generic;

public static class HighLogic
{
    public static Game CurrentGame { get; set; }
}

public class Game
{
    public GameParameters Parameters = new GameParameters();
}

public class GameParameters
{
    private readonly Dictionary<Type, CustomParameterNode> _custom = new Dictionary<Type, CustomParameterNode>();

    public enum GameMode
    {
        ANY
    }

    public T CustomParams<T>() where T : CustomParameterNode
    {
        CustomParameterNode node;
        if (!_custom.TryGetValue(typeof(T), out node))
        {
            node = (CustomParameterNode)Activator.CreateInstance(typeof(T));
            _custom[typeof(T)] = node;
        }
        return (T)node;
    }

    public abstract class CustomParameterNode
    {
        public abstract string Title { get; }

        public abstract GameMode GameMode { get; }

        public abstract string Section { get; }

        public abstract string DisplaySection { get; }

        public abstract int SectionOrder { get; }

        public abstract bool HasPresets { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class CustomFloatParameterUI : Attribute
    {
        public string title;
        /// <summary>
        /// Nothing in this stub reads minValue or maxValue; in the game the settings screen uses
        /// them as the slider's range.
        /// </summary>
        public float minValue;
        public float maxValue;

        public CustomFloatParameterUI(string title)
        {
            this.title = title;
        }
    }
}
