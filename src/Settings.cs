namespace ChatPlus
{
    // Which quick chat (emote) menu is active: the "Quick chat menu" setting.
    public enum QuickChatMenu { Automatic, Treehouse, BuildMode, PlayMode }

    // When the + buttons on chat lines show: the "Plus buttons" setting.
    public enum PlusButtonMode { WhenChatOpen, Always }
}
