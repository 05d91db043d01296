/*
 * Describes Markdown table column alignment, task-list checkbox state, and the category of a link
 * target.
 */
using Markdig;

namespace Anvil.Core.View;

public enum MdAlign { None, Left, Centre, Right }
public enum MdTaskState { None, Unchecked, Checked }
public enum MdTargetKind { None, Fragment, LocalPath, Data, Remote, Unsafe }
