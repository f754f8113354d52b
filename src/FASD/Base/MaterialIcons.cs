namespace MaterialIcons
{
    /// <summary>
    /// Names of the material design icons the code and the shipped configuration use
    /// (IconType="material"); cFasdIcon checks an icon name against them.
    /// </summary>
    public enum MaterialIconType
    {
        baseline_lightbulb,
        ic_assessment,
        ic_edit,
        ic_open_in_browser,
        ic_verified_user,
        ic_vpn_key,
        ic_widgets
    }
}
