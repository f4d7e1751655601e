box -0.05 -0.05 -0.01 0.25 0.15 0 0.3 0.3 0.3
occurrence clamp.asm 0 0 0
occurrence clamp.asm 0.12 0 0
occurrence pin.par 0.2 0.1 0
occurrence pin.par 0.21 0.1 0 hidden
property Project Fixture 7
