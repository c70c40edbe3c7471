/*
 * Bundles an inspector-editable list of SkillData resources into one resource.
 */
using Godot;
using System;

[GlobalClass]
public partial class SkillSetData : Resource
{
    [Export] public Godot.Collections.Array<SkillData> Skills { get; set; }
}
