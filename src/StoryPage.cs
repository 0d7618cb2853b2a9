/*
 * Plain data for one story page: actor, face, text and choices.
 */
namespace ZalveRia
{
    internal sealed class StoryPage
    {
        internal int Actor, Face;
        internal string Text;
        internal string[] Choices;
    }
}
