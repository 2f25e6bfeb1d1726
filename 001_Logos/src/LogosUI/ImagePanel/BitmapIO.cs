using System;

namespace Logos
{
    /* 
     * Abstrakte Kapsel für IO-Funktionen aus der darüberhängenden Opperationsebene:
     */
    public abstract class BitmapIO
    {
        // Statische Instanz (wird von im Panel verwendet)
        public static BitmapIO Factory;

        // lese Diskorientierte Datei ein (wirft ggfs Exception) 
        public abstract LogoImage ReadFile(string filename);

        // Speichere img als Datei (true/false)
        public abstract bool SaveFile(string filename, LogoImage img);
    }

} // namespace
