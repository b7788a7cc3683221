/*
 * Checks Helper's answer hashing, question-text wrapping and integer parsing on small fixed
 * inputs.
 */
using SSPRHelper;
using Xunit;

namespace Tests.Libraries
{
    public class HelperTests
    {
        [Fact]
        public void AnswerHashMatchesOnlyTheSameAnswerAndIsSalted()
        {
            string hash = Helper.GetAnswerHash("blue");
            Assert.True(Helper.IsSameAnswer("blue", hash));
            Assert.False(Helper.IsSameAnswer("red", hash));
            // Two hashes of one answer differ, so stored hashes must be compared with
            // IsSameAnswer, not by string equality.
            Assert.NotEqual(hash, Helper.GetAnswerHash("blue"));
        }

        [Fact]
        public void FormatQuestionTextCutsLongWordsIntoDashedPieces()
        {
            // Width 4 cuts the ten-letter word into 4 + 4 + 2 letters joined by dashes, while a
            // word exactly as long as the width stays whole.
            Assert.Equal("abcd-efgh-ij is", Helper.FormatQuestionText("abcdefghij is", 4));
            Assert.Equal("abcd is", Helper.FormatQuestionText("abcd is", 5));
            Assert.Equal("abcd", Helper.FormatQuestionText("abcd", 4));
        }

        [Fact]
        public void IsNumberAcceptsOnlyIntegers()
        {
            Assert.True(Helper.IsNumber("-42"));
            Assert.False(Helper.IsNumber("4.2"));
            Assert.False(Helper.IsNumber(""));
        }
    }
}
