/*
 * Lists five tag kinds: single, block start, block end, in block, none.
 */
namespace Janus.MessageHandler
{
    public enum BlockTagsType
    {
        SINGLE,
        BLOCKSTART,
        BLOCKEND,
        INBLOCK,
        NONE
    }
}
