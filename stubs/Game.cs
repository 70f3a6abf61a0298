// Stand-in for the game's online character select, which can't be had here: only the counter of
// client-side mods that a plug-in increments.
public class CharacterSelectHandler_online
{
    public static int clientSideMods_you_can_increment_this_to_enable_matchmaking_for_your_mods__please_dont_use_it_to_cheat_thats_really_cringe_especially_if_its_desyncing_others___you_didnt_even_win_on_your_opponents_screen___I_cannot_imagine_a_sadder_existence;
}
