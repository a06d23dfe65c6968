using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using JalleDex.Core;
using JalleDex.Core.Contract;
using JalleDex.Core.Ck3;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

/// <summary>
/// Keeps the banners of a chronicle's battles, for the browser to draw.
///
/// Each banner a battle's sides and realms carry is painted and kept beside
/// the story, in the place <see cref="BattleBanners"/> names, so it can be
/// looked at without the game running.
///
/// Best-effort throughout, like everything else that hangs off a battle: a
/// picture that cannot be painted is one that stays unknown, never a battle
/// that is not kept.
/// </summary>
internal static class ChronicleBannerPainting
{
	private static readonly object Gate = new();
	/// <summary>
	/// Files already queued this session, case-insensitively. A file is added only when something
	/// was missing and never leaves, so a failed one waits for the next start.
	/// </summary>
	private static readonly HashSet<string> Asked = new(StringComparer.OrdinalIgnoreCase);
	private static Task _work = Task.CompletedTask;
	private static Ck3HeraldryBannerArt? _reviewArt;

	/// <summary>Where Bannerlord is installed, for its banner palette.</summary>
	internal static Func<string?> BannerlordRoot { get; set; } =
		() => GameInstalls.Find(InstalledGame.Bannerlord)?.Root;

	/// <summary>
	/// The banners this battle is missing, painted once and kept so the
	/// browser has them ready. Queued behind whatever is already being
	/// painted, so it never gets in the way of writing the chronicle itself.
	/// </summary>
	internal static void After(string story, BattleStory told) => Queue([(story, told)]);

	/// <summary>Every battle this host has kept, for banners it has not got.</summary>
	internal static void Backfill(IEnumerable<ChronicleEntry> entries) => Queue(entries.Select(
		entry => (entry.File, entry.Story)));

	/// <summary>
	/// This exact heraldry, painted now so the review on screen agrees with the
	/// chronicle.
	/// </summary>
	internal static Bitmap? PaintNow(RequestRealmBanner banner)
	{
		lock (Gate) {
			// Loaded once for reviews. A failed load leaves it null, so the next call tries again.
			if (_reviewArt is null && !TryArt(out _reviewArt, out _))
				return null;
			// Same rule as Paint: another pack's fingerprint is refused unless the banner uses no
			// pack.
			if (!_reviewArt!.Matches(banner.HeraldryFingerprint) &&
				!RealmBannerIdentity.UsesNoPack(banner))
				return null;
			return BannerlordBannerPainter.TryPaint(banner.Code, _reviewArt, 256, out DdsImage picture, out _)
				? ToBitmap(picture)
				: null;
		}
	}

	private static void Queue(IEnumerable<(string File, BattleStory Story)> stories)
	{
		lock (Gate) {
			List<(string File, BattleStory Story)> wanted = stories
				.Where(kept => Missing(kept.File, kept.Story) && Asked.Add(kept.File)).ToList();
			if (wanted.Count > 0)
				_work = _work.ContinueWith(_ => Paint(wanted), TaskScheduler.Default);
		}
	}

	private static bool Missing(string file, BattleStory story) => Wanted(file, story).Any();
	private static IEnumerable<(string Target, RequestRealmBanner Banner, string Whose)> Wanted(
		string file, BattleStory story)
	{
		foreach (StorySide side in story.Sides) {
			if (side.Role is not (SideRole.Attacker or SideRole.Defender)) continue;
			if (!string.IsNullOrWhiteSpace(side.Banner?.Code) && !File.Exists(
				BattleBanners.KeptBeside(file, side.Role)))
				yield return (BattleBanners.KeptBeside(file, side.Role), side.Banner!,
					$"{side.Role}");
			// Duels keep the sides' banners but not their realms'.
			if (story.IsDuel) continue;
			for (int realm = 0; realm < side.Realms.Count; realm++) {
				RequestRealmBanner? banner = side.Realms[realm].Banner;
				string target = BattleBanners.KeptBeside(file, side.Role, realm);
				if (!string.IsNullOrWhiteSpace(banner?.Code) && !File.Exists(target))
					yield return (target, banner!, $"{side.Role} realm {realm} ({side.Realms[realm].Name})");
			}
		}
	}

	private static void Paint(IReadOnlyList<(string File, BattleStory Story)> stories)
	{
		try {
			if (!TryArt(out Ck3HeraldryBannerArt? art, out string problem)) {
				HostLog.Debug($"Chronicle banners: none painted for {stories.Count} battle(s); {problem}.");
				return;
			}

			// Pictures are written only once all are painted, so an exception part way through
			// keeps none from this batch.
			var pictures = new List<(string Target, byte[] Picture)>();
			int unpainted = 0;
			foreach ((string file, BattleStory story) in stories) {
				foreach ((string target, RequestRealmBanner banner, string whose) in Wanted(file, story).ToList()) {
					// Not painted when this version of the heraldry has no identity for the game
					// to hand it: a shield recorded through a different pack must not come out as
					// whichever device happens to share the number.
					string reason;
					if (!art!.Matches(banner.HeraldryFingerprint) &&
						!RealmBannerIdentity.UsesNoPack(banner))
						reason = "it was staged with another heraldry pack";
					else if (BannerlordBannerPainter.TryPaint(banner.Code, art, 256,
						out DdsImage picture, out reason)) {
						using Bitmap bitmap = ToBitmap(picture);
						using var png = new MemoryStream();
						bitmap.Save(png, ImageFormat.Png);
						pictures.Add((target, png.ToArray()));
						continue;
					}
					unpainted++;
					HostLog.Debug($"Chronicle banners: {story.Title}'s {whose} stays unknown: {reason}.");
				}
			}
			foreach ((string target, byte[] picture) in pictures)
				Write(target, picture);
			HostLog.Debug($"Chronicle banners: {pictures.Count} painted, {unpainted} unknown, " +
				$"for {stories.Count} battle(s).");
		} catch (Exception e) {
			HostLog.Debug($"Chronicle banners: {e.GetType().Name}: {e.Message}");
		}
	}

	private static bool TryArt(out Ck3HeraldryBannerArt? art, out string problem)
	{
		art = null;
		if (!Ck3HeraldryPackCatalog.TryLoad(out Ck3HeraldryPackCatalog? heraldry, out problem) || heraldry is null) {
			problem = $"the CK3 heraldry pack: {problem}";
			return false;
		}
		if (!BannerlordBannerCatalog.TryLoadFromInstall(BannerlordRoot(), out BannerlordBannerCatalog? colours, out problem) || colours is null) {
			problem = $"Bannerlord's banner palette: {problem}";
			return false;
		}
		art = new Ck3HeraldryBannerArt(heraldry, colours);
		return true;
	}

	private static void Write(string target, byte[] png)
	{
		// Written beside the target and then moved in, so a half-written picture is never seen
		// under the kept name. With overwrite off, a picture that appeared meanwhile stays and the
		// new one is dropped.
		string staging = target + ".writing";
		try {
			File.WriteAllBytes(staging, png);
			File.Move(staging, target, overwrite: false);
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
			HostLog.Debug($"Chronicle banners: {Path.GetFileName(target)} could not be kept: {e.Message}");
		} finally {
			// After a good move the staging file is gone, so this only clears what a failure left.
			try { if (File.Exists(staging)) File.Delete(staging); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
				{ HostLog.Debug($"Chronicle banners: {Path.GetFileName(staging)} was left: {e.Message}"); }
		}
	}

	private static Bitmap ToBitmap(DdsImage picture)
	{
		var bitmap = new Bitmap(picture.Width, picture.Height, PixelFormat.Format32bppArgb);
		BitmapData data = bitmap.LockBits(new Rectangle(0, 0, picture.Width, picture.Height),
			ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
		try {
			var row = new byte[picture.Width * 4];
			for (int y = 0; y < picture.Height; y++) {
				for (int x = 0; x < picture.Width; x++) {
					int pixel = (y * picture.Width + x) * 4;
					// RGBA in, BGRA out: Format32bppArgb keeps blue first in memory, so red and
					// blue swap while green and alpha stay.
					row[x * 4] = picture.RgbaPixels[pixel + 2];
					row[x * 4 + 1] = picture.RgbaPixels[pixel + 1];
					row[x * 4 + 2] = picture.RgbaPixels[pixel];
					row[x * 4 + 3] = picture.RgbaPixels[pixel + 3];
				}
				// Copied row by row at Stride, which need not equal the row's byte count.
				Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
			}
		} finally {
			bitmap.UnlockBits(data);
		}
		return bitmap;
	}
}
