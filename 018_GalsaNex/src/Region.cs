/*
 * Abstract base for a named region that is itself a directory container. The main constructor puts
 * the region name into every file container's address and stores the settings. The copy
 * constructor duplicates each container through Copy and the settings through the Setting copy
 * constructor. ProcessEntries is an empty hook that subclasses can override.
 */
using System.Collections.Generic;

namespace GalsaNex
{
    public abstract class Region : DirectoryContainer
    {
        public string RegionType { get; set; } = string.Empty;

        public Setting Setting { get; set; } = new();

        public Region(string name, string regionType, Setting setting) : base(name)
        {
            RegionType = regionType;

            foreach (var doc in FileContainers)
            {
                // The address keeps its top folder, middle folders and file name, with Name
                // inserted as the second component.
                doc.Address = new Address(doc.Address.TopFolder, Name, doc.Address.MiddleFolders, doc.Address.FileName);
            }
            Setting = setting;
        }

        public Region(Region toCopy)
        {
            this.Name = toCopy.Name;
            this.RegionType = toCopy.RegionType;
            List<FileContainer> fileContainers = new List<FileContainer>();

            foreach (var doc in toCopy.FileContainers)
            {
                fileContainers.Add(doc.Copy());
            }
            FileContainers = fileContainers;

            Setting = new Setting(toCopy.Setting);
        }

        public virtual void ProcessEntries(Case @case) { }

    }
}
