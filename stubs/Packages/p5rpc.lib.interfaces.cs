// Stand-in for the p5rpc.lib.interfaces package (the game library mod's API: calling the game's
// flow script functions and following its sequence), written from the mod's calls: only the
// members the mod uses, with the shapes its calls give them.
namespace p5rpc.lib.interfaces;

public interface IP5RLib
{
    IFlowCaller FlowCaller { get; }
    ISequencer Sequencer { get; }
}

public delegate void SequenceChangedEvent(Sequence.SequenceInfo info);

public delegate void EventStartedEvent(Sequence.EventInfo info);

public interface ISequencer
{
    event SequenceChangedEvent SequenceChanged;
    event EventStartedEvent EventStarted;
}

public class Sequence
{
    public enum SequenceType
    {
        Field,
        Cutscene,
        Movie,
        DungeonResults
    }

    public class SequenceInfo
    {
        public SequenceType CurrentSequence { get; init; }
        public SequenceType LastSequence { get; init; }
        public EventInfo? EventInfo { get; init; }
    }

    public class EventInfo
    {
        public int Major { get; init; }
        public int Minor { get; init; }
    }
}

/// <summary>The game's flow script functions, called by name.</summary>
public interface IFlowCaller
{
    /// <summary>True once the game's script engine can take calls.</summary>
    bool Ready();

    int BIT_CHK(int param1);
    void BIT_ON(int param1);
    void BIT_OFF(int param1);
    void SET_COUNT(int param1, int param2);
    int GET_MAXHP(int param1);
    int GET_MAXSP(int param1);
    void SET_HP(int param1, int param2);
    void SET_SP(int param1, int param2);
    void SET_ITEM_NUM(int param1, int param2);
    void SET_PERSONA_LV(int param1, int param2, int param3);
    void CMM_OPEN(int param1);
    void CMM_SET_LV(int param1, int param2);
    void CALL_BATTLE(int param1);
    void CALL_EVENTBATTLE(int param1, int param2, int param3);
    void CALL_FIELD(int param1, int param2, int param3, int param4);
    void CALL_EVENT(int param1, int param2);
    void PREPARE_CALL_KF_EVENT(int param1, int param2, int param3, int param4);
    void CALL_CALENDAR();
    void MOVIE_PLAY(int param1);
    void CALL_CHAT_DIRECT(int param1);
    void CALL_TUTORIAL(int param1, int param2);
    void CALL_GLOBAL_MONEY_PANEL();
    void DEL_GLOBAL_MONEY_PANEL();
    int CALL_ARBEIT_BOOK(int param1);
    void CALL_STAMP_SHOP();
    int CALL_MEMENTOS_SHOP();
    int CALL_VINTAGE_SHOP();
    int CALL_DARTS_MEMB_LIST();
    int SELECT_FRIEND(int param1, int param2, int param3);
    void CALL_BATTING_CENTER();
    void CALL_FISHING_POND();
    void CALL_BOOK_READ(int param1);
    void CALL_TV_PROGRAM();
    void TV_PROGRAM_ENDSYNC();
    void CROSSWORD_START(int param1);
    void CROSSWORD_ENDSYNC();
    void FLD_PARTY_IN(int param1);
    void FLD_PARTY_OUT(int param1);
    int FLD_GET_MAJOR();
    int FLD_GET_MINOR();
    int FLD_GET_DIV_INDEX();
    int FLD_PC_GET_RESHND(int param1);
    float FLD_MODEL_GET_X_TRANSLATE(int param1);
    float FLD_MODEL_GET_Y_TRANSLATE(int param1);
    float FLD_MODEL_GET_Z_TRANSLATE(int param1);
    float FLD_MODEL_GET_Y_ROTATE(int param1);
    void FLD_MODEL_SET_TRANSLATE(int param1, float param2, float param3, float param4, int param5);
    void FLD_MODEL_SET_ROTATE(int param1, float param2, float param3, float param4, int param5);
    float FLD_CAMERA_GET_YAW();
    void FLD_ROT_WORLD_CAMERA(int param1, int param2);
    void FLD_SET_ENEMY_IGNORE(int param1, int param2, int param3);
    void FLD_PAUSE_ENEMY_MOVE(int param1, int param2);
    void FLD_RESUME_ENEMY_MOVE(int param1, int param2);
    void FLD_SET_MOVE_LOCK(int param1);
}
