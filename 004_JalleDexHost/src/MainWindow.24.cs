/*
 * Paints the side, speech and unit parts of a battle chronicle onto one shared Graphics passed by
 * ref in a ChronicleDraw struct. Each drawing method starts at a y position, stops once
 * chronicle.bottom is reached, and returns the y just below what it drew, so a caller can stack
 * the parts one under another. The rest of the file holds small window helpers: mouse relays and
 * timer handlers, layout and title-font helpers, and a scroller that keeps two panels at one
 * offset. It also builds a preview setup snapshot and walks control trees.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using JalleDex.Orchestration;
using Font = System.Drawing.Font;
using Image = System.Drawing.Image;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    /// <summary>
    /// Picks one of three line sets: seven lines built from the duellist card for a duel, two lines
    /// for a tournament, or seven summary lines for a battle. Any empty string acts as an absent
    /// line because the drawing loop skips it.
    /// </summary>
    private float DrawChronicleSide(JalleDex.Orchestration.StorySide side, string heading, JalleDex.Orchestration.StoryLoss loss, float left, float wide, ref MainWindow.ChronicleDraw chronicle)
    {
      // Works on a local copy of chronicle.y and hands the new position back as the return value.
      float y = chronicle.y;
      chronicle.canvas.DrawString(heading, chronicle.label, (Brush) chronicle.muted, left, y);
      y += 13f * chronicle.tu;
      JalleDex.Orchestration.StoryDuellist card = side.Card;
      // Only battles get unit rows; duels and tournaments get an empty list, so the checks against
      // units below do nothing for them.
      IReadOnlyList<JalleDex.Orchestration.ChronicleUnit> units = !chronicle.story.IsDuel && !chronicle.story.IsTournament ? JalleDex.Orchestration.ChronicleWords.Units(side, loss) : (IReadOnlyList<JalleDex.Orchestration.ChronicleUnit>) Array.Empty<JalleDex.Orchestration.ChronicleUnit>();
      // When any unit reports its dead, the men-at-arms/levies split of the loss is left out, so
      // the loss is not given twice.
      bool unitsReportDead = units.Any<JalleDex.Orchestration.ChronicleUnit>(MainWindow.ReportsDead);
      (string Text, Brush Brush)[] lines;
      if (!chronicle.story.IsDuel)
      {
        // The first entry leaves out the side name when realms are known, because the realm rows
        // below name them instead.
        if (!chronicle.story.IsTournament)
          lines = new (string, Brush)[7]
          {
            (side.KnowsItsRealms ? string.Empty : side.Name, (Brush) chronicle.ink),
            (side.CommandedBy(ScreenText.Language), (Brush) chronicle.muted),
            (ScreenText.Language != "english" ? ScreenText.F(FormattableStringFactory.Create("Men: {0:N0} · Champions: {1:N0}", (object) side.Brought, (object) side.Champions)) : $"{side.Brought:N0} men · {side.Champions:N0} {Plural(side.Champions, "champion")}", (Brush) chronicle.ink),
            (units.Count > 0 ? string.Empty : ScreenText.F(FormattableStringFactory.Create("{0:N0} men-at-arms, {1:N0} levies", (object) side.MenAtArms, (object) side.Levies)), (Brush) chronicle.muted),
            (side.OnField > 0 ? ScreenText.F(FormattableStringFactory.Create("{0:N0} on the field in Bannerlord", (object) side.OnField)) : string.Empty, (Brush) chronicle.muted),
            (loss == null ? string.Empty : ScreenText.F(FormattableStringFactory.Create("lost {0:N0} of {1:N0}", (object) loss.Lost, (object) loss.Of)), (Brush) (side.IsYours ? chronicle.rubric : chronicle.ink)),
            (loss == null || loss.Lost == 0 || unitsReportDead ? string.Empty : ScreenText.F(FormattableStringFactory.Create("{0:N0} men-at-arms, {1:N0} levies", (object) loss.MenAtArms, (object) loss.Levies)), (Brush) chronicle.muted)
          };
        else
          lines = new (string, Brush)[2]
          {
            (side.KnowsItsRealms ? string.Empty : side.Name, (Brush) chronicle.ink),
            (!side.KnowsItsRealms || side.Realms.Sum<JalleDex.Orchestration.StoryRealm>(MainWindow.ContestantsOf) != side.Contestants?.Count ? JalleDex.Orchestration.ChronicleWords.TournamentContestants(chronicle.story, side, ScreenText.Language) : string.Empty, (Brush) chronicle.ink)
          };
      }
      else
        lines = new (string, Brush)[7]
        {
          (side.Duellist ?? side.Name, (Brush) chronicle.ink),
          (side.FightsFor != null ? ScreenText.F(FormattableStringFactory.Create("fights for {0}", (object) side.FightsFor)) : string.Empty, (Brush) chronicle.muted),
          (card?.OriginInWords() ?? string.Empty, (Brush) chronicle.muted),
          (card?.FactsInWords(ScreenText.Language) ?? string.Empty, (Brush) chronicle.ink),
          (card?.SkillsInWords(ScreenText.Language) ?? string.Empty, (Brush) chronicle.muted),
          (card?.StandingInWords(ScreenText.Language) ?? string.Empty, (Brush) chronicle.muted),
          (card?.TraitsInWords() ?? string.Empty, (Brush) chronicle.muted)
        };
      // Realm rows draw a shield beside each realm's name and contribution. With tu = 1 the shield
      // is 15 wide and 21.9 high, and the text column keeps at least 1 unit of width so measuring
      // never gets a zero width.
      if (!chronicle.story.IsDuel && side.KnowsItsRealms)
      {
        float shieldWide = 15f * chronicle.tu;
        float shieldHigh = shieldWide * 1.46f;
        float textWide = Math.Max(1f, wide - shieldWide - 6f * chronicle.u);
        // Stops when the realms run out or y reaches the bottom, whichever comes first.
        for (int index = 0; index < side.Realms.Count && (double) y < (double) chronicle.bottom; ++index)
        {
          JalleDex.Orchestration.StoryRealm realm = side.Realms[index];
          SizeF nameSize = chronicle.canvas.MeasureString(realm.Name, chronicle.body, (int) textWide);
          string contributionWords = JalleDex.Orchestration.ChronicleWords.RealmContribution(chronicle.story, realm, ScreenText.Language);
          SizeF wordsSize = chronicle.canvas.MeasureString(contributionWords, chronicle.body, (int) textWide);
          // A row is as tall as the shield or the two text blocks, whichever is taller.
          float rowHigh = Math.Max(shieldHigh, nameSize.Height + wordsSize.Height);
          // A realm row that would cross the bottom is dropped whole, unlike the text lines below,
          // which are clipped.
          if ((double) y + (double) rowHigh > (double) chronicle.bottom)
            break;
          MainWindow.PaintChronicleShield(chronicle.canvas, ChronicleRealmBanner(chronicle.entry, side.Role, index), new RectangleF(left, y + 1f * chronicle.u, shieldWide, shieldHigh), chronicle.u * 0.6f);
          float x = left + shieldWide + 6f * chronicle.u;
          chronicle.canvas.DrawString(realm.Name, chronicle.body, (Brush) chronicle.ink, new RectangleF(x, y, textWide, nameSize.Height));
          chronicle.canvas.DrawString(contributionWords, chronicle.body, (Brush) (realm.IsYours ? chronicle.rubric : chronicle.muted), new RectangleF(x, y + nameSize.Height, textWide, wordsSize.Height));
          // Leaves a gap of 3u between realm rows.
          y += rowHigh + 3f * chronicle.u;
        }
      }
      foreach ((string text, Brush brush) in lines)
      {
        if (text.Length != 0 && (double) y < (double) chronicle.bottom)
        {
          SizeF size = chronicle.canvas.MeasureString(text, chronicle.body, (int) wide);
          // Clips the last visible line to the space left, and EllipsisWord trims what is cut off.
          // Example: bottom 500, y 490 and a 30-high line give height 10, so y lands on 500 and
          // every later line is skipped.
          float height = Math.Min(size.Height, chronicle.bottom - y);
          using (StringFormat format = new StringFormat()
          {
            Trimming = StringTrimming.EllipsisWord
          })
            chronicle.canvas.DrawString(text, chronicle.body, brush, new RectangleF(left, y, wide, height), format);
          y += height;
        }
      }
      return y;
    }

    /// <summary>
    /// Draws each speech whose SpokenFor check matches this side under its own heading. A null
    /// Speeches list draws nothing, and a speech that yields no lines gets no heading.
    /// </summary>
    private float DrawCommanderSpeech(JalleDex.Orchestration.StorySide side, float left, float wide, float top, ref MainWindow.ChronicleDraw chronicle)
    {
      float y = top;
      foreach (JalleDex.Orchestration.StorySpeech speech in chronicle.entry.Result.Speeches?.Where<JalleDex.Orchestration.StorySpeech>(spoken => MainWindow.SpokenFor(spoken, side)) ?? Enumerable.Empty<JalleDex.Orchestration.StorySpeech>())
      {
        if ((double) y >= (double) chronicle.bottom)
          break;
        IReadOnlyList<JalleDex.Orchestration.ChronicleSpeechLine> speechLines = JalleDex.Orchestration.ChronicleWords.Speech(speech, side.Commander, ScreenText.Language);
        if (speechLines.Count != 0)
        {
          // Space and a heading go before each speech, so two speeches for one side show two
          // headings.
          y += 4f * chronicle.tu;
          chronicle.canvas.DrawString(ScreenText.L("THE COMMANDER'S SPEECH"), chronicle.label, (Brush) chronicle.muted, left, y);
          y += 13f * chronicle.tu;
          foreach (JalleDex.Orchestration.ChronicleSpeechLine speechLine in speechLines)
          {
            if ((double) y >= (double) chronicle.bottom)
              break;
            SizeF size = chronicle.canvas.MeasureString(speechLine.Text, chronicle.body, (int) wide);
            float height = Math.Min(size.Height, chronicle.bottom - y);
            using (StringFormat format = new StringFormat()
            {
              Trimming = StringTrimming.EllipsisWord
            })
              chronicle.canvas.DrawString(speechLine.Text, chronicle.body, (Brush) (speechLine.Hurts ? chronicle.rubric : (speechLine.Aside ? chronicle.muted : chronicle.ink)), new RectangleF(left, y, wide, height), format);
            y += height;
          }
        }
      }
      return y;
    }

    /// <summary>
    /// Draws a table of unit names and men. A died column is added only when some unit passes
    /// ShowsDead, and the men column then moves one figure width plus gap to the left.
    /// </summary>
    private float DrawChronicleUnits(JalleDex.Orchestration.StorySide side, JalleDex.Orchestration.StoryLoss loss, float left, float wide, float top, ref MainWindow.ChronicleDraw chronicle)
    {
      float y = top;
      IReadOnlyList<JalleDex.Orchestration.ChronicleUnit> units = !chronicle.story.IsDuel && !chronicle.story.IsTournament ? JalleDex.Orchestration.ChronicleWords.Units(side, loss) : (IReadOnlyList<JalleDex.Orchestration.ChronicleUnit>) Array.Empty<JalleDex.Orchestration.ChronicleUnit>();
      bool showsDead = units.Any<JalleDex.Orchestration.ChronicleUnit>(MainWindow.ShowsDead);
      if (units.Count > 0 && (double) y < (double) chronicle.bottom)
      {
        y += 4f * chronicle.tu;
        // Every figure column is as wide as a five-digit grouped number. Example: left 0, wide
        // 200, figureWide 40, gap 4: with the died column menRight is 156 and nameWide is 112;
        // without it, menRight is 200 and nameWide is 156.
        float figureWide = chronicle.canvas.MeasureString("00,000", chronicle.body).Width;
        float gap = 4f * chronicle.tu;
        float right = left + wide;
        float menRight = showsDead ? right - figureWide - gap : right;
        float nameWide = Math.Max(1f, menRight - figureWide - gap - left);
        using (StringFormat figures = new StringFormat()
        {
          Alignment = StringAlignment.Far,
          FormatFlags = StringFormatFlags.NoWrap
        })
        {
          using (StringFormat names = new StringFormat()
          {
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
          })
          {
            float headHigh = chronicle.canvas.MeasureString(ScreenText.L("men"), chronicle.label).Height;
            chronicle.canvas.DrawString(ScreenText.L("men"), chronicle.label, (Brush) chronicle.muted, new RectangleF(menRight - figureWide, y, figureWide, headHigh), figures);
            if (showsDead)
              chronicle.canvas.DrawString(ScreenText.L("died"), chronicle.label, (Brush) chronicle.muted, new RectangleF(right - figureWide, y, figureWide, headHigh), figures);
            y += headHigh;
            // Row height is measured once, so every row gets the same height whatever text it
            // holds.
            float rowHigh = chronicle.canvas.MeasureString(ScreenText.L("Ag"), chronicle.body).Height;
            foreach (JalleDex.Orchestration.ChronicleUnit unit in (IEnumerable<JalleDex.Orchestration.ChronicleUnit>) units)
            {
              if ((double) y >= (double) chronicle.bottom)
                break;
              chronicle.canvas.DrawString(unit.Name, chronicle.body, (Brush) chronicle.ink, new RectangleF(left, y, nameWide, rowHigh), names);
              chronicle.canvas.DrawString(ScreenText.F(FormattableStringFactory.Create("{0:N0}", (object) unit.Men)), chronicle.body, (Brush) chronicle.muted, new RectangleF(menRight - figureWide, y, figureWide, rowHigh), figures);
              // A unit with no Died value leaves its cell blank even when the died column is
              // shown.
              int? died = unit.Died;
              if (died.HasValue)
              {
                int dead = died.GetValueOrDefault();
                chronicle.canvas.DrawString(ScreenText.F(FormattableStringFactory.Create("{0:N0}", (object) dead)), chronicle.body, (Brush) (side.IsYours ? chronicle.rubric : chronicle.ink), new RectangleF(right - figureWide, y, figureWide, rowHigh), figures);
              }
              y += rowHigh;
            }
          }
        }
      }
      return y;
    }

    /// <summary>
    /// Relays a child control's mouse event to the form's own handling with e unchanged, so its
    /// coordinates stay relative to the sender.
    /// </summary>
    private void ForwardMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      this.OnMouseDown(e);
    }

    private void ForwardMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      this.OnMouseMove(e);
    }

    private void ForwardMouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      this.OnMouseDoubleClick(e);
    }

    private void RefreshTick(object sender, System.EventArgs e)
    {
      this.Refresh(true);
    }

    /// <summary>
    /// Stopping _resettle before resettling means each start of the timer gives exactly one
    /// Resettle call.
    /// </summary>
    private void ResettleTick(object sender, System.EventArgs e)
    {
      this._resettle.Stop();
      this.Resettle(true);
    }

    private sealed record UnderSection(Control Above);

    /// <summary>
    /// Only the first section gets the top margin 'apart', and it replaces that control's whole
    /// margin; the other sections keep their own margins. An empty list gives an empty column.
    /// </summary>
    private Control SectionColumn(int apart, List<Control> sections)
    {
      Control control = (Control) this.Column();
      if (sections.Count > 0)
        sections[0].Margin = new Padding(0, apart, 0, 0);
      control.Controls.AddRange(sections.ToArray());
      return control;
    }

    /// <summary>
    /// Measures the wrapped height at the title's width with its centred format.
    /// </summary>
    private float MeasureTitleLine(string text, Font font, ref MainWindow.TitleDraw title)
    {
      return title.g.MeasureString(text, font, title.width, title.centred).Height;
    }

    /// <summary>
    /// Returns a new Font each call, so the caller owns it and must dispose it. Its pixel size is
    /// the line's Item2 passed through Px and scaled by 'type', with Item3 as the style.
    /// </summary>
    private Font TitleLineFont((string, float, FontStyle, Brush, int, int) line, double type, ref MainWindow.TitleDraw title)
    {
      return new Font(TitleFont.Family, Px(line.Item2) * (float) type, line.Item3, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Keeps two panels at one scroll offset, with the left panel as the source for Position, Most
    /// and Shown.
    /// </summary>
    private sealed class BattleSettingsScroll(Panel left, Panel right) : BookScrollBar.IScrolls
    {
      private readonly Panel _left = left;
      private readonly Panel _right = right;
      /// <summary>
      /// Set while ScrollTo runs, so a nested call that comes back through Follow or ScrollTo
      /// returns at once instead of recursing.
      /// </summary>
      private bool _following;

      public int Position
      {
        get
        {
          // AutoScrollPosition reports a negative Y once scrolled down, so it is negated to give a
          // positive offset.
          return -this._left.AutoScrollPosition.Y;
        }
      }

      public int Most
      {
        get
        {
          return BookScrollBar.ScrollRange(this._left);
        }
      }

      public int Shown
      {
        get
        {
          return this._left.ClientSize.Height;
        }
      }

      public void ScrollTo(int position)
      {
        if (this._following)
          return;
        this._following = true;
        try
        {
          // Clamps to the left panel's range, and both panels get that same point.
          Point point = new Point(0, Math.Clamp(position, 0, this.Most));
          this._left.AutoScrollPosition = point;
          this._right.AutoScrollPosition = point;
        }
        finally
        {
          this._following = false;
        }
      }

      /// <summary>
      /// Copies a panel's own scroll onto both panels.
      /// </summary>
      internal void Follow(Panel moved)
      {
        this.ScrollTo(-moved.AutoScrollPosition.Y);
      }

      /// <summary>
      /// Re-applies the left position through the clamp, which pulls both panels back into range
      /// once the range has shrunk.
      /// </summary>
      internal void Reconcile()
      {
        this.ScrollTo(this.Position);
      }
    }

    private sealed partial record CultureFlavourView(Dictionary<string, Label> Packs, Label Status, PulseBar Bar, IReadOnlyList<ActionButton> Installs, ActionButton Build, ActionButton BuildFull);

    /// <summary>
    /// Builds a fake setup snapshot in which every required mod counts as installed when 'required'
    /// is set, and every other mod when 'optional' is set. Each install uses the mod's first module
    /// id, so every mod needs at least one.
    /// </summary>
    internal static JalleDex.Orchestration.Installs.JalleDexSetupSnapshot PreviewSetup(bool required, bool optional = false, string harmonyVersion = "v2.4.2")
    {
      return new JalleDex.Orchestration.Installs.JalleDexSetupSnapshot((IReadOnlyList<JalleDex.Orchestration.Installs.JalleDexSetupModStatus>) ((IEnumerable<JalleDex.Orchestration.Installs.JalleDexSetupMod>) JalleDex.Orchestration.Installs.JalleDexSetup.Mods).Select<JalleDex.Orchestration.Installs.JalleDexSetupMod, JalleDex.Orchestration.Installs.JalleDexSetupModStatus>((Func<JalleDex.Orchestration.Installs.JalleDexSetupMod, JalleDex.Orchestration.Installs.JalleDexSetupModStatus>) (mod => new JalleDex.Orchestration.Installs.JalleDexSetupModStatus(mod, (mod.Required ? required : optional) ? new JalleDex.Orchestration.Installs.JalleDexSetupInstall("Preview", mod.ModuleIds[0], mod.Required ? harmonyVersion : "v1.0.0", mod.SteamPage != null, (string) null) : (JalleDex.Orchestration.Installs.JalleDexSetupInstall) null, (IReadOnlyList<JalleDex.Orchestration.Installs.JalleDexSetupInstall>) null))).ToArray<JalleDex.Orchestration.Installs.JalleDexSetupModStatus>());
    }

    /// <summary>
    /// Walks depth first and yields a button before any buttons nested inside it.
    /// </summary>
    internal static IEnumerable<ActionButton> ActionButtonsIn(Control root)
    {
      foreach (Control control in (ArrangedElementCollection) root.Controls)
      {
        switch (control)
        {
          case ActionButton actionButton:
            yield return actionButton;
            break;
        }
        foreach (ActionButton actionButton in MainWindow.ActionButtonsIn(control))
          yield return actionButton;
      }
    }

    private void XiiicArmoryDownloadClick(object sender, System.EventArgs e)
    {
      this.ChooseXiiicArmoryDownload();
    }

    private void BensArmoryDownloadClick(object sender, System.EventArgs e)
    {
      this.ChooseBensArmoryDownload();
    }

    /// <summary>
    /// In preview mode the click does nothing; otherwise it starts the build with false, and the
    /// Full handler below passes true.
    /// </summary>
    private void BuildLateCulturesClick(object sender, System.EventArgs e)
    {
      if (this._preview)
        return;
      this._host.BuildLateCulturesFromWindow(false);
    }

    private void BuildLateCulturesFullClick(object sender, System.EventArgs e)
    {
      if (this._preview)
        return;
      this._host.BuildLateCulturesFromWindow(true);
    }

    /// <summary>
    /// Lists every control under parent in pre-order, each child before its own descendants, and
    /// leaves out parent itself.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control parent)
    {
      return ((IEnumerable) parent.Controls).Cast<Control>().SelectMany<Control, Control>((Func<Control, IEnumerable<Control>>) (child => MainWindow.Descendants(child).Prepend<Control>(child)));
    }

    /// <summary>
    /// True when control is page itself or has page among its ancestors. A null control gives
    /// false.
    /// </summary>
    internal static bool IsInside(Control page, Control control)
    {
      for (Control parent = control; parent != (Control) null; parent = parent.Parent)
      {
        if (parent == page)
          return true;
      }
      return false;
    }
}
