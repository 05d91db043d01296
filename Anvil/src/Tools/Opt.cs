/*
 * Base record giving every tool option an id and a label.
 */
using Anvil.Ui;

namespace Anvil.Tools;

public abstract record Opt(string Id, string Label);
