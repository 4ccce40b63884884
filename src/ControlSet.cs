/*
 * Holds the key bindings for each pad control and the mouse look settings, and reads and writes
 * them as a text file. Keys is a flat array with two slots per entry of Names, so control n uses
 * Keys[2n] and Keys[2n+1], and Labels runs parallel to Names. Load starts from the defaults and
 * overrides only what the file names, Save writes every control and setting back, and KeyName
 * turns a stored code into display text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Foxhound
{

// Keyboard and mouse keys for each pad control, two keys per control, and the
// mouse look settings. Stored in controls.txt: one line per control with its
// two virtual key codes in hex, then the mouse values.
internal class ControlSet
{
	public static readonly string FilePath = Path.Combine(Store.Dir, "controls.txt");
	public static readonly string[] Names = {
		"menu", "view", "a", "b", "x", "y", "up", "down", "left", "right", "lb", "rb", "ls", "rs", "lt", "rt",
		"move_up", "move_down", "move_left", "move_right", "look_up", "look_down", "look_left", "look_right" };
	public static readonly string[] Labels = {
		"Menu (Start)", "View (Back)", "A", "B", "X", "Y", "D-pad up", "D-pad down", "D-pad left", "D-pad right",
		"Left bumper (LB)", "Right bumper (RB)", "Left stick click (LS)", "Right stick click (RS)",
		"Left trigger (LT)", "Right trigger (RT)", "Move forward", "Move back", "Move left", "Move right",
		"Look up", "Look down", "Look left", "Look right" };
	// two virtual key codes per entry of Names, 0 for none
	private static readonly int[] Defaults = {
		27, 0,  9, 0,  13, 32,  8, 0,  88, 0,  89, 0,
		38, 0,  40, 0,  37, 0,  39, 0,
		81, 0,  69, 0,  70, 16,  72, 4,  90, 2,  67, 1,
		87, 0,  83, 0,  65, 0,  68, 0,
		73, 0,  75, 0,  74, 0,  76, 0 };

	public bool InvertY;
	/// <summary>
	/// There are two slots for each of the 24 Names, and Defaults has the same length, which Reset
	/// relies on when it copies Keys.Length entries.
	/// </summary>
	public readonly int[] Keys = new int[48];
	public bool Mouse = true;
	public double Sensitivity = 1;
	public double Deadzone = 0.2;
	public double Curve = 1;
	public double FullAt = 1200;

	public ControlSet()
	{
		Reset();
	}

	public void Reset()
	{
		Array.Copy(Defaults, Keys, Keys.Length);
		Mouse = true;
		Sensitivity = 1;
		InvertY = false;
		Deadzone = 0.2;
		Curve = 1;
		FullAt = 1200;
	}

	/// <summary>
	/// Returns the defaults when the file is absent, and on an IOException returns whatever was
	/// applied before it. Lines with fewer than two fields and unknown names are skipped, and a
	/// name given twice keeps its last line.
	/// </summary>
	public static ControlSet Load()
	{
		ControlSet set = new ControlSet();
		if (!File.Exists(FilePath)) return set;
		try
		{
			foreach (string line in File.ReadAllLines(FilePath))
			{
				string[] parts = line.Split(new char[]{ ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length < 2) continue;
				double d;
				// Any value but "0" turns the mouse on, while invert_y needs exactly "1". A number
				// that fails to parse drops to the name lookup below, finds no match and keeps the
				// default.
				if (parts[0] == "mouse") set.Mouse = parts[1] != "0";
				else if (parts[0] == "invert_y") set.InvertY = parts[1] == "1";
				else if (parts[0] == "sensitivity" && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out d)) set.Sensitivity = d;
				else if (parts[0] == "deadzone" && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out d)) set.Deadzone = d;
				else if (parts[0] == "curve" && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out d)) set.Curve = d;
				else if (parts[0] == "full_at" && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out d)) set.FullAt = d;
				else
				{
					int at = Array.IndexOf(Names, parts[0]);
					if (at < 0) continue;
					for (int i = 0; i < 2; i++)
					{
						int vk = 0;
						// Codes are read as hex. A missing second field or a failed parse leaves
						// vk at 0, meaning no key, and only the low byte is kept, so "a 1FF"
						// stores 255.
						if (i + 1 < parts.Length) int.TryParse(parts[i + 1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out vk);
						set.Keys[2 * at + i] = vk & 0xFF;
					}
				}
			}
		}
		catch (IOException) { }
		return set;
	}

	public void Save()
	{
		StringBuilder text = new StringBuilder();
		for (int i = 0; i < Names.Length; i++)
			text.AppendFormat(CultureInfo.InvariantCulture, "{0} {1:X2} {2:X2}\n", Names[i], Keys[2 * i], Keys[2 * i + 1]);
		// The invariant culture keeps the decimal point Load parses. The 0.## format rounds to two
		// decimals and full_at to a whole number, so 0.126 is saved as 0.13.
		text.AppendFormat(CultureInfo.InvariantCulture, "mouse {0}\nsensitivity {1:0.##}\ninvert_y {2}\ndeadzone {3:0.##}\ncurve {4:0.##}\nfull_at {5:0}\n",
			Mouse ? 1 : 0, Sensitivity, InvertY ? 1 : 0, Deadzone, Curve, FullAt);
		try
		{
			// Creates the folder first so a first save works. Write errors are ignored.
			Directory.CreateDirectory(Store.Dir);
			File.WriteAllText(FilePath, text.ToString());
		}
		catch (IOException) { }
	}

	/// <summary>
	/// Code 0 shows as "-" for an empty slot. Digits and letters print as their character, 96 to
	/// 105 as "Num 0" to "Num 9", and 112 to 135 as "F1" to "F24". Any other code uses the name of
	/// the Windows Forms Keys enum value.
	/// </summary>
	public static string KeyName(int vk)
	{
		switch (vk)
		{
			case 0: return "-";
			case 1: return "Mouse left";
			case 2: return "Mouse right";
			case 4: return "Mouse middle";
			case 5: return "Mouse side 1";
			case 6: return "Mouse side 2";
			case 8: return "Backspace";
			case 9: return "Tab";
			case 13: return "Enter";
			case 16: return "Shift";
			case 17: return "Ctrl";
			case 18: return "Alt";
			case 20: return "Caps Lock";
			case 27: return "Esc";
			case 32: return "Space";
			case 33: return "Page Up";
			case 34: return "Page Down";
			case 35: return "End";
			case 36: return "Home";
			case 37: return "Left";
			case 38: return "Up";
			case 39: return "Right";
			case 40: return "Down";
			case 45: return "Insert";
			case 46: return "Delete";
		}
		if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z')) return ((char) vk).ToString();
		if (vk >= 96 && vk <= 105) return "Num " + (vk - 96);
		if (vk >= 112 && vk <= 135) return "F" + (vk - 111);
		return ((Keys) vk).ToString();
	}
}
}
