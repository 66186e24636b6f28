using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Warehouse;
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;

namespace Examination
{
    // The role menu, entirely in code. Pick a faction then a class; picking
    // applies the spawn through ClassApplier.
    //
    // Colours: red is Rasonia, green is Menlonia.
    public static class ClassSelection
    {
        private static readonly Color Accent = new Color(0.72f, 0.10f, 0.16f, 1f); // accent red
        private static readonly Color Sub = new Color(0.90f, 0.90f, 0.90f, 1f);
        private static readonly Color Rasonia = new Color(0.88f, 0.22f, 0.20f, 1f);
        private static readonly Color Menlo = new Color(0.28f, 0.72f, 0.34f, 1f);

        // Single-choice lock. Set the moment a class is selected, cleared when a
        // new level loads.
        public static string LockedClass { get; private set; }

        private static Page _classPage;
        private static Page _rasoniaSection = null!;
        private static Page _menloSection = null!;
        private static Page _rootPage = null!;
        private static Element _nvgEnableOption;
        private static Page _nvgColorPage;
        private static bool _nvgOptionsShown;

        // Shows or removes the NVG enable toggle and color picker.
        public static void SetNvgOption(bool available)
        {
            // Both a missing root page and a repeat of the current state return early, so calling
            // this every frame cannot stack duplicate toggles or pages.
            if (_rootPage == null || available == _nvgOptionsShown) return;
            _nvgOptionsShown = available;
            if (available)
            {
                _nvgEnableOption = _rootPage.CreateBool("NVG Enabled", Sub, Minimap.NvgEnabled, v => Minimap.NvgEnabled = v);
                _nvgColorPage = _rootPage.CreatePage("NVG Color", Sub, 6);
                _nvgColorPage.CreateFunction("White", Sub, () => Minimap.NvgColor = Nvg.ColorMode.White);
                _nvgColorPage.CreateFunction("Green", Sub, () => Minimap.NvgColor = Nvg.ColorMode.Green);
                _nvgColorPage.CreateFunction("Red", Sub, () => Minimap.NvgColor = Nvg.ColorMode.Red);
                _nvgColorPage.CreateFunction("Blue", Sub, () => Minimap.NvgColor = Nvg.ColorMode.Blue);
                _nvgColorPage.CreateFunction("Amber", Sub, () => Minimap.NvgColor = Nvg.ColorMode.Amber);
            }
            else
            {
                if (_nvgEnableOption != null) { _rootPage.Remove(_nvgEnableOption); _nvgEnableOption = null; }
                if (_nvgColorPage != null) { _rootPage.RemovePage(_nvgColorPage); _nvgColorPage = null; }
                // Hiding the options also switches night vision off, so it cannot stay on with no
                // menu entry left to turn it off.
                if (Minimap.NvgEnabled) Minimap.NvgEnabled = false;
            }
        }

        // Applies a class and locks the choice. Refuses - plays a sad beep - if a class
        // is already locked, or if the class is on the other faction.
        private static void PickClass(ClassDef cls)
        {
            // The lock is checked before the faction test, so a second pick is refused even when
            // it is for the player's own faction.
            if (LockedClass != null)
            {
                BootAudio.Play("error");
                Main.Instance?.LoggerInstance.Warning($"Examination: class locked as {LockedClass} - rejoin the server to pick again.");
                return;
            }
            var team = Teams.PlayerTeam;
            bool wantRasonia = cls.Faction == "RASONIA";
            // A player with no team may pick from either faction; only a Rasonia or Menlo team
            // blocks the other side's classes.
            if (team != Faction.None && ((team == Faction.Rasonia && !wantRasonia) || (team == Faction.Menlo && wantRasonia)))
            {
                BootAudio.Play("error");
                Main.Instance?.LoggerInstance.Warning($"Examination: {cls.Faction} classes are locked - you are on team {Teams.Name(team)}.");
                return;
            }
            // The lock is set before Apply runs, so the choice stays locked even if applying the
            // class throws.
            LockedClass = cls.Id;
            BootAudio.Play("select");
            ClassApplier.Apply(cls);
        }

        // Rebuilds the faction class lists in place from the loaded classes.
        // The faction opposite to your team is left off the menu entirely.
        public static void RefreshSections()
        {
            if (_classPage == null) return;
            try
            {
                // Old pages are removed before new ones are built, so refreshing after a team
                // change never leaves two copies of a faction section.
                if (_rasoniaSection != null) { _classPage.RemovePage(_rasoniaSection); _rasoniaSection = null!; }
                if (_menloSection != null) { _classPage.RemovePage(_menloSection); _menloSection = null!; }
            }
            catch { /* root already despawned */ }
            // Both tests pass with no team, so both sections show; joining a team hides only the
            // opposite faction.
            if (Teams.PlayerTeam != Faction.Menlo)
                _rasoniaSection = BuildSection(_classPage, "RASONIAN FORCES", "RASONIA", Rasonia);
            if (Teams.PlayerTeam != Faction.Rasonia)
                _menloSection = BuildSection(_classPage, "MENLONIAN FORCES", "MENLO", Menlo);
        }

        public static void Build()
        {
            // The trailing numbers passed to CreatePage differ per page (7, 6, 8); they are passed
            // straight to BoneMenu.
            var root = Page.Root.CreatePage("Examination", Accent, 7);

            _classPage = root.CreatePage("Class Selection", Sub, 6);
            RefreshSections();

            // --- Team picker ---
            var team = root.CreatePage("Team", new Color(0.55f, 0.55f, 0.55f, 1f), 7);
            team.CreateFunction("Join RASONIAN FORCES", Rasonia, Teams.JoinRasonia);
            team.CreateFunction("Join MENLONIAN FORCES", Menlo, Teams.JoinMenlo);
            team.CreateFunction("Leave Team", Sub, Teams.Leave);

            var assignRas = team.CreateFunction("Assign Nearest NPC: RASONIA", Rasonia, Teams.AssignNearestRasonia);
            assignRas.SetTooltip("Assigns the NPC nearest to you. The name is remembered.");
            var assignMen = team.CreateFunction("Assign Nearest NPC: MENLO", Menlo, Teams.AssignNearestMenlo);
            assignMen.SetTooltip("Assigns the NPC nearest to you. The name is remembered.");
            team.CreateFunction("Clear Nearest NPC", Sub, Teams.ClearNearest);

            var npcClassPage = team.CreatePage("Assign NPC Class", Sub, 8);
            // This list ignores the player's team, so NPCs can be given classes from either
            // faction.
            for (int i = 0; i < Data.Classes.Count; i++)
            {
                var c = Data.Classes[i];
                // Id is copied into a local so each lambda captures its own class id, not the
                // shared loop variable.
                var id = c.Id;
                // Any faction other than exactly "RASONIA" is coloured green, including misspelled
                // values.
                var col = c.Faction == "RASONIA" ? Rasonia : Menlo;
                var fn = npcClassPage.CreateFunction(c.Name, col, () => Teams.AssignNearestClass(id));
                fn.SetTooltip(string.IsNullOrEmpty(c.Tag)
                    ? "Assigns this class to the nearest NPC (no nametag yet)."
                    : $"Assigns this class to the nearest NPC; their nametag shows [{c.Tag}].");
            }

            // --- Display mode toggles ---
            root.CreateBool("Minimap", Sub, Minimap.Enabled, v => Minimap.Enabled = v);

            // Where the minimap sits on the hand.
            var anchorPage = root.CreatePage("Attachment", Sub, 7);
            anchorPage.CreateFunction("Wrist", Sub, () => Minimap.Anchor = Minimap.MapAnchor.Wrist);
            anchorPage.CreateFunction("Unit-Styled", Sub, () => Minimap.Anchor = Minimap.MapAnchor.UnitStyled);

            // How far the radar reaches.
            root.CreateFloat("Radar Range", Sub, Minimap.RadarMetres, 10f, 30f, 300f,
                v => Minimap.RadarMetres = v);

            // RADIO ON / RADIO OFF.
            var radio = root.CreateBool("RADIO", Sub, Radio.Active, Radio.SetActive);
            radio.SetTooltip("RADIO ACTIVE / RADIO INACTIVE — boots the radio net with radio_on.wav and shuts it down with radio_off.wav.");

            Toc.BuildMenu(root);
            Medical.MedicalMenu.Build(root);
            // _rootPage is only set here, so SetNvgOption does nothing until Build has run.
            _rootPage = root;

            var render = root.CreateFunction("ACTIVATE MAPPING HUD.", Sub, Minimap.RenderMap);
            render.SetTooltip("Powers on the minimap: snapshots the current level and plays the boot sequence.");

            // Each call to Build adds another handler; they all only clear the lock, so repeats
            // add no other effect.
            try
            {
                // New level - drop the class lock so you can pick again.
                Hooking.OnLevelLoaded += (_) => LockedClass = null;
            }
            catch { /* hook unavailable - not fatal */ }
        }

        // One faction's class list. Shows a placeholder entry if there are no
        // classes for that faction yet.
        private static Page BuildSection(Page parent, string title, string faction, Color color)
        {
            var page = parent.CreatePage(title, color, 8);
            bool any = false;
            for (int i = 0; i < Data.Classes.Count; i++)
            {
                var cls = Data.Classes[i];
                // The comparison is exact and case-sensitive, so "Rasonia" in classes.json lands
                // in neither section.
                if (cls.Faction != faction) continue;
                var fn = page.CreateFunction(cls.Name, Sub, () => PickClass(cls));
                fn.SetTooltip(TooltipOf(cls));
                any = true;
            }
            // An empty faction still gets a page with a single entry, so the menu never shows a
            // blank section.
            if (!any)
            {
                var none = page.CreateFunction("NO CLASSES DEPLOYED", Sub, () =>
                {
                    Main.Instance?.LoggerInstance.Msg($"Examination: no {faction} classes in classes.json yet.");
                });
                none.SetTooltip($"Add classes to UserData/Examination/classes.json with \"Faction\": \"{faction}\".");
            }
            return page;
        }

        // Everything a class actually gives you, shown on hover while you pick a class.
        private static string TooltipOf(ClassDef cls)
        {
            // Each present field adds a line that starts with a newline, so the extra lines always
            // sit below the description.
            string details = string.Empty;
            if (!string.IsNullOrEmpty(cls.Primary)) details += $"\nPRIMARY ({cls.PrimaryHolster}): {cls.Primary}";
            if (!string.IsNullOrEmpty(cls.Secondary)) details += $"\nSECONDARY (front): {cls.Secondary}";
            if (!string.IsNullOrEmpty(cls.Avatar)) details += $"\nAVATAR: {cls.Avatar}";
            // An empty Description falls back to the class name, so the tooltip is never empty.
            return (string.IsNullOrEmpty(cls.Description) ? cls.Name : cls.Description) + details;
        }
    }
}
