// placeholder dos efeitos do Selvavia
