using System;

namespace Logos
{
    // wird verwendet für unterbenannte PandaObject/Function Eintragungen, sowie für die Nametokens
    public class NamedObject : INamed {

        private string name;

        public NamedObject() { Name = CommonMessages.DefaultNoName; }
        public NamedObject(string name) { Name = name; }

        // intern, für PandaFunction (Laufzeitoptimierung!)
        protected NamedObject(string name, int hash) {
            // The hash is taken as given. It must follow the same lower-case rule as the Name
            // setter to equal the hash an equal name would get there.
            this.name = name; Hash = hash;
        }

        public string Name {
            get { return this.name; }
            // The hash comes from the lower-cased name, so names that differ only in case get the
            // same hash; a null value throws here.
            protected set { this.Hash = value.ToLower().GetHashCode(); this.name = value; }
        }

        // wrapper für interne Zwecke, setze vorgerechneten hashCode (von aussen kann das
        // nicht verwendet werden ;)
        protected void SetNameHash(string name, int hash) {
            this.name = name; Hash = hash;
        }

        public int Hash { get; private set; }

        public override int GetHashCode() {
            return Hash;
        }

        public override string ToString() {
            return this.name;
        }
    }
}
