namespace SolbeVel.Services { }
