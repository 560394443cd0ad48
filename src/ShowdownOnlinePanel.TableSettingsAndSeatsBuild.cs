/*
 * Builds the host-only table settings overlay and the lobby seat buttons. Settings rows sit in a
 * scroll content area, while apply and close stay on the fixed card. Each row's value Text is kept
 * in a field that starts empty or with placeholder text, so other code must fill it in before the
 * overlay is shown. Lobby seats are stored by index in four parallel arrays. A click sends that
 * index to MoveToSeat, and GetLobbySeatPosition maps an index and a seat count to a fixed chair
 * position.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        #region Casual table settings
        private void BuildTableSettings(Transform parent)
        {
            // A full-stretch, 72 percent black overlay dims the lobby and covers the whole parent.
            // It is the object stored as the root, so hiding it also hides the card and every row.
            Image overlay = UIFactory.CreatePanel(parent, "Casual Table Settings Overlay", new Color(0, 0, 0, .72f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _tableSettingsRoot = overlay.gameObject;
            Image panel = UIFactory.CreatePanel(overlay.transform, "Casual Table Settings", new Color32(10, 24, 27, 252), new Vector2(.5f,.5f), new Vector2(.5f,.5f), Vector2.zero, Vector2.zero);
            // The 720 by 820 card reaches 410 units above and below its centre. The title at 360,
            // the help line at 326 and the buttons at -365 all stay inside it.
            UIFactory.SetCenteredRect(panel.rectTransform, new Vector2(0, -5), new Vector2(720, 820));
            Text title = UIFactory.CreateText(panel.transform, "Title", "TABLE SETTINGS", 29, UIFactory.Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0, 360), new Vector2(650, 46));
            Text help = UIFactory.CreateText(panel.transform, "Help", "HOST ONLY • STANDARD / TEAMS • CHANGES BEFORE MATCH START", 13, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(help.rectTransform, new Vector2(0, 326), new Vector2(650, 30));

            // Keep the table settings layout from stretching beyond the
            // overlay card by placing the rows in a scroll viewport.
            RectTransform content = CreateSettingsScrollContent(panel.transform, "Table Settings", new Vector2(-5, -5), new Vector2(640, 590), 950);

            // Row centres run from 340 down to -320, 66 units apart. That covers more height than
            // the 590-tall area passed above, which is why this content is built with a height of
            // 950.
            Image nameRow=UIFactory.CreatePanel(content, "TABLE NAME Row", new Color(1,1,1,.055f), new Vector2(.5f,.5f), new Vector2(.5f,.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(nameRow.rectTransform, new Vector2(0, 340), new Vector2(610, 62));
            Text label=UIFactory.CreateText(nameRow.transform,"Label","TABLE NAME",18,UIFactory.Muted,TextAnchor.MiddleLeft,FontStyle.Bold);
            // This assumes the label stretches across the 610-wide row. Insets of 20 and 430 then
            // leave it from -285 to -125, left of the input, which spans -87.5 to 277.5.
            label.rectTransform.offsetMin=new Vector2(20,0); label.rectTransform.offsetMax=new Vector2(-430,0);
            _tableRoomNameInput=CreateInput(nameRow.transform,"Table Name","Table name",new Vector2(100,0),false);
            _tableRoomNameInput.characterLimit=40;
            // This call sets the input's final position and size, replacing the position passed to
            // CreateInput.
            UIFactory.SetCenteredRect(_tableRoomNameInput.GetComponent<RectTransform>(), new Vector2(95,0), new Vector2(365,44));
            _tableRoomNameInput.textComponent.fontSize=18;
            // The placeholder is only a Graphic, so it is resized only when it is a legacy Text.
            if(_tableRoomNameInput.placeholder is Text placeholder) placeholder.fontSize=18;

            BuildTableSettingRow(content,"GAME MODE",274,out _tableGameModeText,()=>CycleTableGameMode(-1),()=>CycleTableGameMode(1),true);
            BuildTableSettingRow(content,"TEAM SIZE",208,out _tableTeamSizeText,()=>CycleTableTeamSize(-1),()=>CycleTableTeamSize(1),true);
            // Setup, teammate cards, spectators and privacy wire the same action to both buttons,
            // so either arrow toggles or cycles the value.
            BuildTableSettingRow(content,"TEAM SETUP",142,out _tableTeamAssignmentText,CycleTableTeamAssignment,CycleTableTeamAssignment,true);
            BuildTableSettingRow(content,"TEAMMATE CARDS",76,out _tableTeammateCardsText,ToggleTableTeammateCards,ToggleTableTeammateCards,true);
            BuildTableSettingRow(content,"SPECTATORS",10,out _tableSpectatorsText,ToggleTableSpectators,ToggleTableSpectators,true);
            BuildTableSettingRow(content,"ROOM PRIVACY",-56,out _tableVisibilityText,CycleTableVisibility,CycleTableVisibility,true);
            // Max players is the only row built with false, so it shows minus and plus instead of
            // arrows.
            BuildTableSettingRow(content,"MAX PLAYERS",-122,out _tableMaxPlayersText,()=>AdjustTableMaxPlayers(-1),()=>AdjustTableMaxPlayers(1),false);
            BuildTableSettingRow(content,"STARTING LIVES",-188,out _tableLivesText,()=>AdjustTableLives(-1),()=>AdjustTableLives(1),true);
            BuildTableSettingRow(content,"BOT DIFFICULTY",-254,out _tableDifficultyText,()=>CycleTableDifficulty(-1),()=>CycleTableDifficulty(1),true);

            // Keep the bot controls separate from the primary settings rows.
            // The add/remove buttons sit next to the bot count on their own row.
            Image botsRow=UIFactory.CreatePanel(content,"Bots Row",new Color(1,1,1,.055f),new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,Vector2.zero);
            // The bots row centre at -320 sits 66 below difficulty at -254, the same step as the
            // rows above.
            UIFactory.SetCenteredRect(botsRow.rectTransform,new Vector2(0,-320),new Vector2(610,62));
            Text botsLabel=UIFactory.CreateText(botsRow.transform,"Label","BOTS",19,UIFactory.Muted,TextAnchor.MiddleLeft,FontStyle.Bold);
            botsLabel.rectTransform.offsetMin=new Vector2(20,0); botsLabel.rectTransform.offsetMax=new Vector2(-410,0);
            _tableBotCountText=UIFactory.CreateText(botsRow.transform,"Value","0 BOTS",20,Color.white,TextAnchor.MiddleCenter,FontStyle.Bold);
            // Insets of 145 and 275 place the count from -160 to 30. The remove button begins at
            // 59, so the two never overlap.
            _tableBotCountText.rectTransform.offsetMin=new Vector2(145,0); _tableBotCountText.rectTransform.offsetMax=new Vector2(-275,0);
            _removeBotButton=UIFactory.CreateButton(botsRow.transform,"− BOT",RemoveLastBot,UIFactory.PanelSoft,new Vector2(112,42));
            RectTransform removeRt=_removeBotButton.GetComponent<RectTransform>();
            // The anchor and pivot are on the right edge, so offsets count back from it. Remove
            // spans 246 to 134 units from the right and add spans 126 to 14, leaving an 8-unit
            // gap.
            removeRt.anchorMin=removeRt.anchorMax=new Vector2(1,.5f); removeRt.pivot=new Vector2(1,.5f); removeRt.anchoredPosition=new Vector2(-134,0);
            _removeBotButton.GetComponentInChildren<Text>().fontSize=16;
            _addBotButton=UIFactory.CreateButton(botsRow.transform,"+ BOT",AddBot,UIFactory.PanelSoft,new Vector2(112,42));
            RectTransform addRt=_addBotButton.GetComponent<RectTransform>();
            addRt.anchorMin=addRt.anchorMax=new Vector2(1,.5f); addRt.pivot=new Vector2(1,.5f); addRt.anchoredPosition=new Vector2(-14,0);
            _addBotButton.GetComponentInChildren<Text>().fontSize=16;

            // Apply and close are children of the card, not the scroll content, so they stay
            // visible while the rows scroll.
            Button apply=UIFactory.CreateButton(panel.transform,"APPLY CHANGES",ApplyTableSettings,UIFactory.Accent,new Vector2(240,54));
            UIFactory.SetCenteredRect(apply.GetComponent<RectTransform>(),new Vector2(-135,-365),new Vector2(240,54));
            Button cancel=UIFactory.CreateButton(panel.transform,"CLOSE",CloseTableSettings,UIFactory.PanelSoft,new Vector2(205,54));
            UIFactory.SetCenteredRect(cancel.GetComponent<RectTransform>(),new Vector2(135,-365),new Vector2(205,54));
            // Deactivated last, after every field above is assigned, so the overlay starts hidden
            // with all its references ready.
            _tableSettingsRoot.SetActive(false);
        }
        /// <summary>
        /// Builds one 620 by 66 row centred at height y. The row's value Text is returned through
        /// value so the caller can update it later; it starts empty. When useArrows is true the
        /// buttons show arrow glyphs, otherwise minus and plus.
        /// </summary>
        private void BuildTableSettingRow(Transform parent,string label,float y,out Text value,Action decrease,Action increase,bool useArrows)
        {
            Image row=UIFactory.CreatePanel(parent,label+" Row",new Color(1,1,1,.055f),new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,Vector2.zero);
            UIFactory.SetCenteredRect(row.rectTransform,new Vector2(0,y),new Vector2(620,66));
            Text labelText=UIFactory.CreateText(row.transform,"Label",label,19,UIFactory.Muted,TextAnchor.MiddleLeft,FontStyle.Bold);
            labelText.rectTransform.offsetMin=new Vector2(20,0); labelText.rectTransform.offsetMax=new Vector2(-390,0);
            Button minus=UIFactory.CreateButton(row.transform,useArrows?"◀":"−",decrease,UIFactory.PanelSoft,new Vector2(50,44));
            RectTransform minusRt=minus.GetComponent<RectTransform>();
            // On a 620-wide row, minus spans x 50 to 100, the value 110 to 235 and plus 245 to
            // 295, measured from the centre. The label ends at -80.
            minusRt.anchorMin=minusRt.anchorMax=new Vector2(1,.5f); minusRt.pivot=new Vector2(1,.5f); minusRt.anchoredPosition=new Vector2(-210,0);
            minus.GetComponentInChildren<Text>().fontSize=24;
            value=UIFactory.CreateText(row.transform,"Value","",20,Color.white,TextAnchor.MiddleCenter,FontStyle.Bold);
            value.rectTransform.offsetMin=new Vector2(420,0); value.rectTransform.offsetMax=new Vector2(-75,0);
            Button plus=UIFactory.CreateButton(row.transform,useArrows?"▶":"+",increase,UIFactory.PanelSoft,new Vector2(50,44));
            RectTransform plusRt=plus.GetComponent<RectTransform>();
            plusRt.anchorMin=plusRt.anchorMax=new Vector2(1,.5f); plusRt.pivot=new Vector2(1,.5f); plusRt.anchoredPosition=new Vector2(-15,0);
            plus.GetComponentInChildren<Text>().fontSize=24;
        }
        #endregion
        #region Clickable lobby seating
        // Keep a clickable surface for every lobby chair.
        private void BuildLobbySeat(Transform parent, int seatIndex)
        {
            // The object name uses a one-based seat number, while the arrays below use the
            // zero-based seatIndex.
            Image panel=UIFactory.CreatePanel(parent,"Lobby Seat "+(seatIndex+1),new Color32(18,27,37,247),new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,Vector2.zero);
            // Large enough for the display name and the seat status label.
            UIFactory.SetCenteredRect(panel.rectTransform,Vector2.zero,new Vector2(250,112));
            Button button=panel.gameObject.AddComponent<Button>();
            // With ColorTint, each state colour multiplies the panel's own dark colour. White in
            // the normal and selected states keeps it unchanged, and the green tints appear only
            // on hover and press.
            button.targetGraphic=panel;
            button.transition=Selectable.Transition.ColorTint;
            button.colors=new ColorBlock{normalColor=Color.white,highlightedColor=new Color(.72f,1f,.88f),pressedColor=new Color(.54f,.84f,.71f),selectedColor=Color.white,disabledColor=new Color(.7f,.7f,.7f,.82f),colorMultiplier=1f,fadeDuration=.08f};
            // Each lambda captures its own copy of the index, so a click on seat 3 always calls
            // MoveToSeat(3).
            int capturedSeat=seatIndex;
            button.onClick.AddListener(()=>MoveToSeat(capturedSeat));
            Text nameText=UIFactory.CreateText(panel.transform,"Name","OPEN SEAT",19,Color.white,TextAnchor.UpperCenter,FontStyle.Bold);
            // The name fills a band from 55 above the bottom to 8 below the top of the 112-tall
            // card. With raycastTarget off, clicks on the text still reach the panel's Button.
            nameText.rectTransform.offsetMin=new Vector2(10,55); nameText.rectTransform.offsetMax=new Vector2(-10,-8);nameText.raycastTarget=false;
            Text status=UIFactory.CreateText(panel.transform,"Status","CLICK TO SIT",14,UIFactory.Muted,TextAnchor.LowerCenter,FontStyle.Bold);
            status.rectTransform.offsetMin=new Vector2(10,10); status.rectTransform.offsetMax=new Vector2(-10,-52);status.raycastTarget=false;
            // All four arrays must be longer than seatIndex, or this line throws.
            _lobbySeatPanels[seatIndex]=panel; _lobbySeatButtons[seatIndex]=button; _lobbySeatNames[seatIndex]=nameText; _lobbySeatStatus[seatIndex]=status;
            // Seats start hidden; other code shows them and fills in their labels.
            panel.gameObject.SetActive(false);
        }
        // Chair position for a seat, laid out around the table by seat count.
        private static Vector2 GetLobbySeatPosition(int seatIndex,int seatCount)
        {
            // The clamps keep the lookup in range. A count of 12 becomes 10, and an index of -1
            // becomes 0.
            seatCount=Mathf.Clamp(seatCount,2,10); seatIndex=Mathf.Clamp(seatIndex,0,seatCount-1);
            // The outer array is indexed by seat count. Entries 0 and 1 are null and can never be
            // reached after the clamp to at least 2. Side chairs sit at x -655 or 655, top chairs
            // at y 290 and bottom chairs at -300. In most layouts the order runs clockwise from
            // the bottom; in the ten-seat layout both bottom chairs come first.
            Vector2[][] layouts={
                null,null,
                new[]{new Vector2(0,-300),new Vector2(0,290)},
                new[]{new Vector2(0,-300),new Vector2(-655,80),new Vector2(655,80)},
                new[]{new Vector2(0,-300),new Vector2(-655,80),new Vector2(0,290),new Vector2(655,80)},
                new[]{new Vector2(0,-300),new Vector2(-655,-55),new Vector2(-655,180),new Vector2(655,180),new Vector2(655,-55)},
                new[]{new Vector2(0,-300),new Vector2(-655,-55),new Vector2(-655,180),new Vector2(0,290),new Vector2(655,180),new Vector2(655,-55)},
                new[]{new Vector2(0,-300),new Vector2(-655,-55),new Vector2(-655,180),new Vector2(-260,290),new Vector2(260,290),new Vector2(655,180),new Vector2(655,-55)},
                new[]{new Vector2(-230,-300),new Vector2(-655,-55),new Vector2(-655,180),new Vector2(-260,290),new Vector2(260,290),new Vector2(655,180),new Vector2(655,-55),new Vector2(230,-300)},
                new[]{new Vector2(0,-300),new Vector2(-655,-145),new Vector2(-655,70),new Vector2(-655,250),new Vector2(-260,290),new Vector2(260,290),new Vector2(655,250),new Vector2(655,70),new Vector2(655,-145)},
                new[]{new Vector2(-250,-300),new Vector2(250,-300),new Vector2(-655,-145),new Vector2(-655,70),new Vector2(-655,250),new Vector2(-260,290),new Vector2(260,290),new Vector2(655,250),new Vector2(655,70),new Vector2(655,-145)}
            };
            // For example, a count of 4 and index 2 returns (0, 290), the chair at the top of the
            // table.
            return layouts[seatCount][seatIndex];
        }
        #endregion
    }
}
